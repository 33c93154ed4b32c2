// Stand-in for System.Management.Automation.Runspaces: a command holds script text, a runspace holds nothing.
using System.Text;

namespace System.Management.Automation.Runspaces
    {
    /// <summary>
    /// Script text that PowerShell.Commands takes.
    /// </summary>
    public class PSCommand
        {
        internal StringBuilder Script { get; } = new StringBuilder();

        public PSCommand AddScript(string script)
            {
            Script.AppendLine(script);
            return this;
            }
        }

    /// <summary>
    /// Each Invoke starts its own pwsh process, so a runspace has no state.
    /// </summary>
    public class Runspace : IDisposable
        {
        public void Open()
            {
            }

        public void Dispose()
            {
            }
        }

    public static class RunspaceFactory
        {
        public static Runspace CreateRunspace()
            {
            return new Runspace();
            }
        }
    }
