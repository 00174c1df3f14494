/*
 * Streams guest-screen context changes and sends context to one terminal, addressed by component
 * key.
 */
using System;
using Plugin.App.Models.GuestScreen;

namespace Plugin.App.Interfaces
{
    public interface IContextService
    {
        IObservable<GuestScreenContext> ContextChanged { get; }

        void SendContext(Guid terminalId, string componentKey);
    }
}
