namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Обновление и запуск приложения гостевого экрана
    /// </summary>
    public interface IFlatterApplicationService
    {
        /// <summary>
        /// Последняя версия в источнике обновлений, null если источник недоступен
        /// </summary>
        string GetLatestAppVersion();

        /// <summary>
        /// Скачивает архив версии, возвращает путь к файлу или null
        /// </summary>
        string DownloadApp(string version);

        /// <summary>
        /// Устанавливает сборку buildName из архива
        /// </summary>
        void InstallApp(string file, string version, string buildName);

        string GetInstalledAppVersion();

        string GetInstalledAppBuild();

        /// <summary>
        /// Запускает установленное приложение, если оно еще не запущено
        /// </summary>
        void LaunchApp();
    }
}
