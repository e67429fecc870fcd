// Stands in for the accounting product's data-objects engine, a Windows COM server that can't be
// had here: the engine object, its licence activation and its workspaces.

namespace SageDataObject220
{
    /// <summary>
    /// The engine. Its licence activation always refuses: no key registers it.
    /// </summary>
    public class SDOEngine
    {
        public Workspaces Workspaces = new Workspaces();

        public bool IsRegistered
        {
            get { return false; }
        }

        public bool Register(string serial, string activationKey, string application, string developer, int product)
        {
            return false;
        }
    }

    public class Workspaces
    {
        public WorkSpace Add(string name)
        {
            return new WorkSpace();
        }
    }

    public enum enumLimitedToProduct
    {
        itw_line_SIL50
    }
}
