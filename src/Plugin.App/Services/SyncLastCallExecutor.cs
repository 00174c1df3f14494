using System;
using System.Runtime.CompilerServices;
using Serilog;

namespace Plugin.App.Services
{
    /// <summary>
    /// Выполняет Action в фоновом потоке. Если вызов прилетел во время выполнения предыдущего —
    /// запоминает его как «последний» и выполнит после текущего, а потом перескочит ещё раз,
    /// если за это время прилетит новый.
    /// Всегда выполняет последний актуальный вызов (не теряя его), но не более одного в очереди.
    /// Не использует Thread.Sleep / Timer / Task.
    /// </summary>
    public class SyncLastCallExecutor
    {
        private readonly ILogger _logger;
        private readonly string _executorName;

        private bool _isRunning;
        private Action _lastPendingCall;
        private string _lastPendingContext;
        private readonly object _lock = new object();

        /// <param name="logger">Логгер.</param>
        /// <param name="executorName">Краткое имя экзекутора (для логов).</param>
        public SyncLastCallExecutor(
            ILogger logger,
            string executorName = "Executor")
        {
            _logger = logger;
            _executorName = executorName ?? "Executor";
        }

        /// <summary>
        /// Запустить вызов. Если уже выполняется — запомнит его как последний и выполнит по окончании текущего.
        /// </summary>
        /// <param name="action">Что выполнить.</param>
        /// <param name="context">Краткий контекст для логов (например, ID заказа).</param>
        public void Execute(
            Action action,
            string context)
        {
            if (action == null)
            {
                return;
            }

            if (context == null)
            {
                context = string.Empty;
            }

            _logger.Debug("[{Name}] Новый вызов: {Context}", _executorName, context);

            var shouldStart = false;

            lock (_lock)
            {
                if (_isRunning)
                {
                    // Сохраняем как самый свежий; предыдущий «последний» заменяется.
                    _lastPendingCall = action;
                    _lastPendingContext = context;

                    _logger.Debug(
                        "[{Name}] Выполнение занято, сохранили как последний: {Context}",
                        _executorName,
                        context);
                    return;
                }

                _isRunning = true;
                shouldStart = true;
            }

            if (!shouldStart)
            {
                return;
            }

            var thread = new System.Threading.Thread(() =>
            {
                // Сначала выполняем то, что пришло первым.
                var current = action;
                var currentContext = context;

                while (true)
                {
                    _logger.Debug("[{Name}] Начало выполнения: {Context}", _executorName, currentContext);

                    try
                    {
                        current();
                        _logger.Debug("[{Name}] Завершено выполнение: {Context}", _executorName, currentContext);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "[{Name}] Ошибка при выполнении '{Context}': {Message}",
                            _executorName, currentContext, ex.Message);
                    }

                    // После выполнения проверяем, не ждёт ли запрос на обработку более свежих данных, и берём его.
                    lock (_lock)
                    {
                        if (_lastPendingCall == null)
                        {
                            _isRunning = false;
                            _logger.Debug("[{Name}] Отложенных вызовов нет — завершаем выполнение", _executorName);
                            break;
                        }
                        else
                        {
                            current = _lastPendingCall;
                            currentContext = _lastPendingContext ?? string.Empty;

                            _lastPendingCall = null;
                            _lastPendingContext = null;

                            _logger.Debug("[{Name}] Переключаемся на отложенный вызов: {Context}", _executorName, currentContext);
                        }
                    }
                }
            })
            {
                IsBackground = true
            };

            thread.Start();
        }
    }
}
