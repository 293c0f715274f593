using System.Reactive.Linq;
using System.Text.Json;

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// Настройки из JSON файла; при изменении файла выдает новые настройки в Changed
    /// </summary>
    public class BaseConfigurationService<T>
    {
        private readonly string _path;
        private readonly FileSystemWatcher _watcher;

        public BaseConfigurationService(string path)
        {
            _path = path;
            // Throttle reads only after one second with no events, so the several events that a
            // single save raises give one read.
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path)) { EnableRaisingEvents = true };
            // Редакторы часто заменяют файл новым, поэтому кроме Changed слушаем Created и Renamed
            Changed = new[] { nameof(_watcher.Changed), nameof(_watcher.Created), nameof(_watcher.Renamed) }
                .Select(eventName => Observable.FromEventPattern(_watcher, eventName))
                .Merge()
                .Throttle(TimeSpan.FromSeconds(1))
                // Файл, записанный не до конца, не читается: выдаем null и ждем следующего изменения
                .Select(_ =>
                {
                    try { return Get(); }
                    catch (Exception e) when (e is JsonException or IOException) { return default; }
                });
        }

        /// <summary>
        /// Each subscriber gets its own handlers, throttle and file read. Values arrive on a
        /// scheduler thread, not on the subscriber's thread.
        /// </summary>
        public IObservable<T> Changed { get; }

        /// <summary>
        /// Throws when the file is missing or is not valid JSON. Only Changed turns those errors
        /// into null.
        /// </summary>
        public T Get() => JsonSerializer.Deserialize<T>(File.ReadAllText(_path));
    }
}
