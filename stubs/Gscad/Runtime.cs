// Stand-in for the CAD host's .NET API (runtime part): command attribute, extension entry point, host exception.
namespace Gssoft.Gscad.Runtime
{
    /// <summary>
    /// This stub has only these six statuses; the host's own enum has many more.
    /// </summary>
    public enum ErrorStatus
    {
        OK = 0,
        KeyNotFound = 52,
        NotImplementedYet = 3,
        CannotBeErasedByCaller = 89,
        UserBreak = 4,
        InvalidInput = 5,
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }

        public ErrorStatus ErrorStatus { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }

        public string GlobalName { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
