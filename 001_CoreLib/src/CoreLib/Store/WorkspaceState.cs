/*
 * Holds the state of a workspace import: FunctionToken bundles its results, and ViewAttribute
 * pairs the running operation with a lazily started task that yields them.
 */
using System.Threading.Tasks;

namespace CoreLib
{
    public class FunctionToken
    {
        private Seldevel.Persistence.ISquad newSquad;

        private Seldevel.ViewModel.WorkspaceState workspaceState;

        /// <summary>
        /// Result of the project import; StoreSettings produces this type from its ImportTask.
        /// </summary>
        private AspectStream legacyWorkspaceResult;

        public FunctionToken()
        {
        }

        public Seldevel.Persistence.ISquad NewSquad
        {
            get
            {
                return newSquad;
            }

            set
            {
                newSquad = value;
            }
        }

        public Seldevel.ViewModel.WorkspaceState WorkspaceState
        {
            get
            {
                return workspaceState;
            }

            set
            {
                workspaceState = value;
            }
        }

        public AspectStream LegacyWorkspaceResult
        {
            get
            {
                return legacyWorkspaceResult;
            }

            set
            {
                legacyWorkspaceResult = value;
            }
        }
    }

    /// <summary>
    /// Unlike StoreSettings.ImportTask, both properties here have public setters, so the owner
    /// supplies the operation and the task after construction.
    /// </summary>
    public class ViewAttribute
    {
        /// <summary>
        /// StoreSettings derives from ServerDictionary and so can be stored here.
        /// </summary>
        private ServerDictionary importOperation;

        /// <summary>
        /// Wrapping the task in Lazy defers the work until Value is first read.
        /// </summary>
        private System.Lazy<System.Threading.Tasks.Task<FunctionToken>> importTask;

        public ViewAttribute()
        {
        }

        public ServerDictionary ImportOperation
        {
            get
            {
                return importOperation;
            }

            set
            {
                importOperation = value;
            }
        }

        public System.Lazy<System.Threading.Tasks.Task<FunctionToken>> ImportTask
        {
            get
            {
                return importTask;
            }

            set
            {
                importTask = value;
            }
        }
    }
}
