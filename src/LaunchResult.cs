namespace DeepSeekAgent
{
    /// <summary>Итог запуска установщика обновления (Updater.Launch).</summary>
    public enum LaunchResult { Started, NeedsAdmin, Failed }
}
