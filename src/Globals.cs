namespace DeepSeekAgent
{
    /// <summary>
    /// Приложение Office, к которому подключена надстройка (заполняет Connect.OnConnection):
    /// через него HTML-экспорт и импорт CrossAppTools доходят до Excel, Word и PowerPoint.
    /// </summary>
    public static class Globals
    {
        public static readonly HostInstances Instances = new HostInstances();
    }

    public class HostInstances
    {
        public class App { public dynamic Application; }

        public readonly App Excel = new App();
        public readonly App Word = new App();
        public readonly App PowerPoint = new App();

        public void Connect(string hostName, object app)
        {
            if (hostName == "Excel") Excel.Application = app;
            else if (hostName == "Word") Word.Application = app;
            else if (hostName == "PowerPoint") PowerPoint.Application = app;
        }
    }
}
