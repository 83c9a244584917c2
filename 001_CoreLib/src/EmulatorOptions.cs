using MagHubClient;
using MagHubShared;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.Settings;
using LocalizationResources;
using MetaUI;
using Newtonsoft.Json;
using NGraphics;
using Priority_Queue;
using Remoting;
using ScreenResources;
using Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Seldevel;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    public partial class EmulatorOptions : RemotableService, IPingServer
    {                
        #region sentinel client


        /// <summary>
        /// Gets the current connection info to the Sentinel server
        /// </summary>
        /// <returns></returns>
        public Task<ISentinelConnectionInfo> GetSentinelConnectionInfo()
        {
            var to_return = new SentinelConnectionInfo()
            {
                ConnectionState = ReplaceControl?.SentinelClient?.ConnectionState ?? 0,
                LastConnectionErrorMessage = ReplaceControl?.SentinelClient?.LastConnectionErrorMessage ?? "",
                OpenSentinelSessions = uri.Count
            };
            return Task.FromResult((ISentinelConnectionInfo)to_return);
        }

        #endregion


        #region magneto client

        /// <summary>
        /// Gets the current connection info to the Magneto server
        /// </summary>
        /// <returns></returns>
        public Task<IMagnetoConnectionInfo> GetMagnetoConnectionInfo()
        {
            var to_return = new MagnetoConnectionInfo()
            {
                ConnectionState = ReplaceControl?.MagnetoClient?.ConnectionState ?? 0,
                LastConnectionErrorMessage = ReplaceControl?.MagnetoClient?.LastConnectionErrorMessage ?? "",
                OpenMagnetoSessions = Collectors.Count(s => s.Value.JoinDisk)
            };
            return Task.FromResult((IMagnetoConnectionInfo)to_return);
        }


        #endregion


        #region magneto


        public async Task<string> EnableMagnetoFromLicense(string magnetoName)
        {
            var result = await ReplaceControl.UpdateMagnetoLicense(FirstPathLoader);
            if (result == MagHubCommunicationResult.Success.ToString())
            {
                ReplaceControl.UpdateMagHubClients();
            }
            return result;
        }

        /// <summary>
        /// Disables the current controller
        /// </summary>
        public void DisableController()
        {
            //first forcibly close any active sessions
            foreach (var collector in Collectors.Values.ToList())
            {
                if (collector.MagnetoID.JoinDisk(ReplaceControl.MagnetoClient.MagnetoUniqueID))
                {
                    var magneto_session_closed = collector.Close(false);
                }
            }

            //remove the control settings
            SettingStorage.ClearControllerSettings();

            //update the magneto client
            ReplaceControl.UpdateMagHubClients(false);
        }

        public Task<ISessionSnapshot[]> GetUnloadedMagnetoSessions()
        {
            if (!SettingStorage.GetServerSettings().CloudServerSettings.IsMagnetoClient)
            {
                return Task.FromResult(new ISessionSnapshot[0]);
            }
            var my_magneto_id = ReplaceControl?.MagnetoClient?.MagnetoUniqueID;
            if (my_magneto_id == null)
            {
                return Task.FromResult(new ISessionSnapshot[0]);
            }


            var to_return = driveEvents.ReplaceControl(my_magneto_id)
                .Where(ViewDrive)
                .ToArray();
            return Task.FromResult(to_return);
        }


        #endregion magneto


        #region common client settings        

        /// <summary>
        /// Determines if magneto is enabled 
        /// </summary>
        /// <returns></returns>
        public Task<bool> IsMagnetoEnabledAsync()
        {
            return Task.FromResult(CleanFunction());
        }

        public bool CleanFunction()
        {
            return SettingStorage.GetServerSettings().CloudServerSettings.IsMagnetoClient;
        }

        /// <summary>
        /// Determines if sentinel is enabled
        /// </summary>
        /// <returns></returns>
        public Task<bool> IsSentinelEnabled()
        {
            return Task.FromResult(SettingStorage.GetServerSettings().CloudServerSettings.IsSentinelClient);
        }


        /// <summary>
        /// Disables any local agents
        /// </summary>
        /// <returns></returns>
        public async Task DisableLocalAgent()
        {
            if (ReplaceControl != null)
            {
                try
                {
                    //leaves all the groups to trigger the unregistration of the client in the database
                    await ReplaceControl.UnregisterMagnetoClient();
                    await ReplaceControl.UnregisterSentinelClient();

                    //clear any control lics/settings
                    SettingStorage.ClearAgentSettings(); SettingStorage.ClearControllerSettings();
                    ReplaceControl.UpdateCloudSettings(SettingStorage.GetCloudSettings());

                    //disable client code
                    ReplaceControl.UpdateMagHubClients();
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e);
                }
            }
        }

        #endregion




        #region sentinels


        /// <summary>
        /// Gets all the current sentinel instances that are registered with my magnethub account
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<ClientSentinelInfo>> GetSentinels()
        {
            return await MagHub.Client.SentinelProxy.Instance.GetSentinels();
        }


        /// <summary>
        /// Connects the sentinel with the specied id with the local LetsEncryptLnd instance
        /// </summary>
        /// <param name="sentinelID">The magnethub sentinel id</param>
        /// <param name="requestGuid">The request id of the request this is in response to</param>
        /// <returns></returns>
        public async Task<bool> StartLndOnSentinel(long sentinelID, string requestGuid, bool useArp, bool useSsdp, bool useSubnetping, bool useZeroconf)
        {
            OpenPlugInSet();
            var to_return = await PolarizeQueue(sentinelID, requestGuid, useArp, useSsdp, useSubnetping, useZeroconf);
            return to_return;
        }


        /// <summary>
        /// Disconnects the sentinel with the specied id with the local LetsEncryptLnd instance
        /// </summary>
        /// <param name="sentinelID">The magnethub sentinel id</param>
        /// <param name="requestGuid">The request id of the request this is in response to</param>
        /// <returns></returns>
        public async Task<bool> StopLndOnSentinel(long sentinelID, string requestGuid)
        {
            var to_return = await ToggleAction(sentinelID, requestGuid);
            return to_return;
        }


        /// <summary>
        /// Creates a new sentinel with the given name
        /// </summary>
        /// <param name="sentinelName">The name to give the sentinel</param>
        /// <returns></returns>
        public async Task<ClientSentinelInfo> CreateSentinel(string sentinelName)
        {
            return await RegisterConfigProvider(sentinelName);
        }

        /// <summary>
        /// Deletes the sentinel with the given unique id
        /// </summary>
        /// <param name="sentinelUniqueID">The sentinels unique id</param>
        /// <returns></returns>
        public async Task DeleteSentinel(string sentinelUniqueID)
        {
            await RemoveSessionRecord(sentinelUniqueID);
        }


        /// <summary>
        /// Gets the active sentinel instance matching the local database id, if any, and its active networks
        /// </summary>
        /// <param name="hubSentinelID">The magnet hub unique sentinel id</param>
        /// <returns></returns>
        public async Task<SentinelInfoWithSessionCounts> GetSentinelInfo(long hubSentinelID)
        {
            return await LoadFilterWithMagnetoSessionCounts(hubSentinelID);
        }

        /// <summary>
        /// Sends an email to the specified email address with a magic like to open a new version of the app that connects to the
        /// sentinel server as a client
        /// </summary>
        /// <param name="sentinelUniqueID">The unique id of the sentinel for the client to connect to</param>
        /// <param name="destinationEmail">The destination email</param>
        /// <returns></returns>
        public async Task<string> SendSentinelMagicLink(string sentinelUniqueID, string destinationEmail)
        {
            return await SendMagicLink(sentinelUniqueID, destinationEmail);
        }

        #endregion sentinels


        #region client registration



        /// <summary>
        /// Test the specified control url
        /// </summary>
        /// <param name="configUrl">The control url to test</param>
        /// <returns></returns>
        public Task<string> TestMagnetoConfiguration(string configUrl)
        {
            return ReplaceControl.TestClientConnectionConfiguration(configUrl, functionManager.Allocate, MagHubConfigMode.Magneto);
        }

        /// <summary>
        /// Test the specified control url
        /// </summary>
        /// <param name="configUrl">The control url to test</param>
        /// <returns></returns>
        public Task<string> TestSentinelConfiguration(string configUrl)
        {
            return ReplaceControl.TestClientConnectionConfiguration(configUrl, functionManager.Allocate, MagHubConfigMode.Sentinel);
        }

        /// <summary>
        /// Runs the magnethub smart connect flow to get a link that can be used to connect a sentinel client instance to this server
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetAutoSentinelConfigLink()
        {
            return await ReplaceControl.GetAutoSentinelConfigLink();
        }

        /// <summary>
        /// Gets the current setting link for one of my sentinel server instances even if its not running
        /// </summary>
        /// <param name="sentinelUniqueID"></param>
        /// <returns></returns>
        public async Task<string> GetSentinelConfigLink(string sentinelUniqueID)
        {
            return await AssessPlugin(sentinelUniqueID);
        }

        /// <summary>
        /// Sends smart connect to an email address to configure a sentinel client
        /// </summary>
        /// <param name="destinationEmail"></param>
        /// <returns></returns>
        public async Task<string> SendSentinelAutoConfigLink(string destinationEmail)
        {
            return await ReplaceControl.SendSentinelAutoConfigLink(destinationEmail);
        }



        #endregion client registration


        public ServerConfiguration ChangeOptions(string cloudLicense)
        {
            return SettingStorage.GetServerConfiguration(cloudLicense);
        }

        public void AllocateVector(params PacketGenInfo[] image)
        {           
            ResourceEditor.aal.AddRange(image);
        }

        public IMetaStuff GetPacketTypeMeta(string id)
        {
            var buff = ResourceEditor.aal.FirstOrDefault(b => b.ID == id);
            return buff?.GetSettingMeta();
        }


        public void DeleteSummary(string summaryUniqueID)
        {
            FileInvoker summary;
            lock (fileInvokers) 
            {
                summary = fileInvokers.Single(s => s.UniqueID == summaryUniqueID);

                //simply do not allow the deletion of the all targets summary because of legacy ui issues
                if (summary.IsAllTargets)
                {                   
                    throw new Exception(MenuItemInfo.JoinDisk(68165));
                }


                summary.Dispose();
                fileInvokers.Remove(summary);                

            }

            driveEvents.SquadStorage.GenerateAction(summary.DbID);
            SummaryListUpdated?.Invoke();
        }

        public ISummary GetAllTargetsSummary()
        {
            var to_return = fileInvoker;
            if (to_return == null)
            {
                to_return = fileInvoker = new FileInvoker(this, true, Transport, MenuItemInfo.JoinDisk(68238), Guid.NewGuid().ToString());
            }
            return to_return;
        }

        public ISummary CreateNewSummaryAutoNamed()
        {
            var new_summary_name = GetAutoSummaryName();
            return CreateNewSummary(new_summary_name);
        }


        public ISummary CreateNewSummary(string description)
        {
            var stub = new SquadSummary()
            {
                Description = description,
                Guid = Guid.NewGuid(),
                SquadDbID = squad.DbID,
            };
            driveEvents.SquadStorage.OpenStub(stub);


            var new_summary = new FileInvoker(this, false, Transport, description, stub.Guid.ToString());
            new_summary.DbID = stub.DbID;


            lock (fileInvokers)
            {
                fileInvokers.Add(new_summary);
            }
            new_summary.SummaryChanged += OnSummaryChanged;
            new_summary.SummaryRenamed += OnSummaryRenamed;

            SummaryListUpdated?.Invoke();

            return new_summary;
        }

        private void OnSummaryRenamed(string summaryUniqueID, string newName)
        {
            FileInvoker summary;

            if (SelectionContext.JoinDisk(summaryUniqueID, fileInvoker.UniqueID))
            {                
                summary = fileInvoker;
            }
            else
            {
                lock (fileInvokers)
                {
                    summary = fileInvokers.First(s => s.UniqueID == summaryUniqueID);
                }
            }


            var stub = new SquadSummary()
            {
                DbID = summary.DbID,
                Description = summary.Name,
                Guid = Guid.Parse(summary.UniqueID),
                SquadDbID = squad.DbID,
                IsAllTargets = summary.IsAllTargets,
            };
            driveEvents.SquadStorage.OpenStub(stub);
        }


        private void OnSummaryChanged(ISummaryChangedEventArgs changeArgs)
        {
            if (changeArgs.ChangeType == SummaryChangeType.HostAdded)
            {
                ICollector session = GetCollectorByID(changeArgs.CollectorID);
                if (session != null)
                {
                    FileInvoker summary;
                    lock (fileInvokers)
                    {
                        summary = fileInvokers.First(s => s.UniqueID == changeArgs.SummaryGuid);
                    }

                    var stub = new SquadSummaryEntry()
                    {
                        HostID = changeArgs.HostID,
                        SessionID = session.SessionID,
                        SquadDbID = squad.DbID,
                        SummaryDbID = summary.DbID,
                        DbID = summary.Allocate(changeArgs.CollectorID, changeArgs.HostID)?.DbID ?? 0,

                    };
                    driveEvents.SquadStorage.ReplaceControl(stub);
                }
            }
            else if (changeArgs.ChangeType == SummaryChangeType.HostRemoved)
            {
                FileInvoker summary;
                lock (fileInvokers)
                {
                    summary = fileInvokers.FirstOrDefault(s => s.UniqueID == changeArgs.SummaryGuid);
                }                

                if (summary != null)
                {
                    var summary_db_id = summary.DbID;
                    var collector_sess_id = GetCollectorByID(changeArgs.CollectorID)?.SessionID ?? "";
                    if (!string.IsNullOrEmpty(collector_sess_id))
                    {
                        var host_id = changeArgs.HostID;
                        driveEvents.SquadStorage.OpenStore(summary_db_id, collector_sess_id, host_id);
                    }

                }

            }
        }

        public ISummary[] Summaries
        {
            get
            {
                lock (fileInvokers)
                {
                    return fileInvokers.ToArray();
                }
            }
        }

        public void DeleteAllSummaries()
        {
            lock (fileInvokers)
            {
                var all_targets = fileInvokers.ToList();
            }

            foreach (var summary in fileInvokers.ToList())
            {
                driveEvents.SquadStorage.GenerateAction(summary.DbID);                
                fileInvokers.Remove(summary);
            }

            //update the ui
            SummaryListUpdated?.Invoke();
        }

        public List<ISummaryDetails> GetAllSummaryDetails()
        {
            var to_return = new List<ISummaryDetails>();
            to_return.Add(SummaryDetails.FromSummary(fileInvoker));
            lock (fileInvokers)
            {
                foreach (var summary in fileInvokers)
                {
                    to_return.Add(SummaryDetails.FromSummary(summary));
                }
            }

            return to_return;
        }


        private string GetAutoSummaryName()
        {
            var used_for_auto_gen = GetAllSummaryDetails();

            var new_ctr = Math.Max(1, used_for_auto_gen.Count);
            while (used_for_auto_gen.OfType<SummaryDetails>().Any(s => s.CollectorNumber == new_ctr))
            {
                new_ctr++;
            }
            return string.Format(MenuItemInfo.JoinDisk(68261), new_ctr);
        }



        public ISummary FindSummaryByUniqueID(string summaryUniqueID)
        {
            if (fileInvoker.UniqueID == summaryUniqueID)
            {
                return fileInvoker;
            }
            FileInvoker summary;
            lock (fileInvokers)
            {
                summary = fileInvokers.FirstOrDefault(s => s.UniqueID == summaryUniqueID);
            }
            return summary; 
        }

        public MetaSettings GetNewServerConfig()
        {
            return new MetaSettings(new ServerConfiguration());
        }

        public void CloseCollectors()
        {
            if (Collectors != null)
            {
                foreach (var item in Collectors.Values.ToList())
                {
                    CloseCollector(item, true);
                }

                Collectors.Clear();
            }
        }

        private void CloseCollector(FunctionFactory collector, bool closeFlag)
        {
            collector.Close(closeFlag);
            collector.OpenStore -= QuoteAssistant;
            collector.TraceHopEvent -= JoinDisk;
            collector.ClearMenuItem -= RemoveAspect;
            collector.ReplaceControl -= Allocate;
            collector.DeleteCommand -= AllocateImage;
            collector.JoinToolbox -= InsertEmulator;
            collector.ConfigurationChanged -= OnConfigurationChanged;
        }

        public override void Dispose()
        {
            columnKeyPriority.Set();            
            contextCache.Cancel();

            CloseDownSquad();
            ExitResource();

            //dispose the database
            if (driveEvents != null)
            {
                driveEvents.Dispose();
            }
        }

        public Task<IHostStatDef[]> GetAllHostStatDefs()
        {
            return Task.FromResult(StatDefs.Allocate().Select(HashParity.OpenStore).ToArray());
        }


        public ISquad[] GetAllStoredSquads()
        {
            if (driveEvents == null)
            {
                return null;
            }

            var result = driveEvents.SquadStorage.JoinDisk();
            var running_squad = result.FirstOrDefault(SaveActivity);
            if (running_squad != null)
            {
                running_squad.IsCurrentlyRunning = true;
            }
            return result;
        }

        public ISquad GetRunningSquad()
        {
            return squad;
        }

        public void CloseAdHocsSessions()
        {
            if (Collectors != null)
            {
                foreach (var item in Collectors.Values.ToList().Where(v => v.HasAppMeta))
                {
                    CloseCollector(item, false);
                }
            }
        }


        public void CloseDownSquad()
        {
            CloseAdHocsSessions();

            var guid_to_delete = "";
            if (squad != null)
            {
                if (Collectors?.Count == 0)
                {
                    if (squad.HasDefaultDescription)
                    {
                        guid_to_delete = squad.Guid.ToString();
                    }
                }
            }            

            squad = null;
            fileInvoker?.Dispose();
            lock (fileInvokers)
            {
                foreach (var item in fileInvokers)
                {
                    item.SummaryRenamed -= OnSummaryRenamed;
                    item.SummaryChanged -= OnSummaryChanged;
                    item.Dispose();
                }
                fileInvokers.Clear();
            }
            CloseCollectors();

            FirstPathLoader?.Allocate();
            FirstPathLoader = null;

            //delete any stubs
            if (!string.IsNullOrEmpty(guid_to_delete))
            {
                DeleteSquad(guid_to_delete);
            }
        }

        public void RenameSquad(string description)
        {
            squad.Description = description;
            driveEvents.SquadStorage.Allocate(squad);
            SquadListUpdated?.Invoke();
        }

        public void RenameOtherSquad(string squadGuid, string description)
        {
            var squad = driveEvents.SquadStorage.UpdateFunction(squadGuid);
            if(squad != null)
            {
                squad.Description = description;
                driveEvents.SquadStorage.Allocate(squad);
            }            
        }
    }
}
