using SolviLix.AppManagement;
using SolviLix.Communication;

namespace FwESI_Install_Helper
{
    public static class Program
    {
        /// <summary>Answers messages on the HTTP prefix given as first argument until a message handler stop.</summary>
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:5005/";
            var messageHandler = new MessageHandler(prefix);
            var processManager = new ProcessManager(messageHandler);
            messageHandler.Listen(processManager);
        }
    }
}
