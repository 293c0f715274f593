namespace Plugin.Sdk.Attributes
{
    /// <summary>
    /// Класс создается сразу при запуске плагина
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PrecreationAttribute : Attribute
    {
    }
}
