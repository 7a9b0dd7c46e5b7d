// Replaces the outside library PLCCommunication: its file log, of which only the constructor is
// called. It writes nothing.
namespace PLCCommunication.LogNet
{
    public interface ILogNet
    {
    }

    public enum GenerateMode
    {
        ByEveryDay
    }

    public class LogNetDateTime : ILogNet
    {
        public LogNetDateTime(string filePath, GenerateMode generateMode, int fileQuantity)
        {
        }
    }
}
