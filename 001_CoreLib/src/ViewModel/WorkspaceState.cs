using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seldevel.Persistence;

namespace Seldevel.ViewModel
{
    /// <summary>
    /// A workspace as it is exported (workspace.json beside one .pp2 per session): its squad and the client's
    /// settings of it, which name the squad's sessions by their IDs.
    /// </summary>
    public class WorkspaceState
    {
        public string SquadGuid { get; set; }

        public string SquadDescription { get; set; }

        public JObject Settings { get; set; }

        public static WorkspaceState Create(ISquad squad, JObject settings)
        {
            return new WorkspaceState { SquadGuid = squad.Guid.ToString(), SquadDescription = squad.Description, Settings = settings };
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static WorkspaceState FromJson(string json)
        {
            return JsonConvert.DeserializeObject<WorkspaceState>(json);
        }
    }
}
