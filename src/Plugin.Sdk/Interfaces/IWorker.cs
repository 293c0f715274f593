namespace Plugin.Sdk.Interfaces
{
    /// <summary>
    /// Фоновый обработчик плагина
    /// </summary>
    public interface IWorker
    {
    }
}
