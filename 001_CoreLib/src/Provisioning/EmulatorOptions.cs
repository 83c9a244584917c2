/*
 * Runs several asynchronous operations for EmulatorOptions: importing a collector from a byte
 * buffer, deleting a session, enabling a mode from a license, clearing sentinel state, and
 * refreshing the cluster sentinel list. Each state-machine struct keeps its position in
 * propStoreLength: it is -1 while running, 0 to 3 while suspended at an await, and -2 once
 * finished. MoveNext runs again when an awaited task completes, and it completes the builder with
 * either a result or the caught exception. Small closure classes carry captured values into
 * Task.Run delegates or predicates. The import machine threads one ToolboxSite and one
 * ConditionScope through all its awaits, so progress, cancellation checks and final cleanup share
 * the same objects.
 */
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Utils;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;

namespace CoreLib
{
    public partial class EmulatorOptions : Remoting.RemotableService, Seldevel.Controller.IPingServer, IDisposable
    {
        private sealed partial class ConditionScope
        {
            internal async Task JoinDisk()
            {
                // Waits ten seconds before disposing the progress object, so it stays alive that
                // long after the import finishes instead of being disposed at once.
                await Task.Delay(TimeSpan.FromSeconds(10.0));
                this.propStoreLength.Dispose();
            }
        }

        /// <summary>
        /// Closure for the import's worker-thread steps. It carries the shared ToolboxSite and,
        /// once the aspect step is reached, the session ID of the imported collector.
        /// </summary>
        private sealed class ImageContext
        {
            /// <summary>
            /// Set from the collector's SessionID before the collector is closed, because JoinDisk
            /// needs the ID after the collector object has been replaced.
            /// </summary>
            public string propStoreLength;

            public ToolboxSite site;

            internal FunctionFactory JoinDisk()
            {
                return this.site.ckk.ckl.GenerateBuilder(this.propStoreLength, true);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct ComponentInfo : IAsyncStateMachine
        {
            /// <summary>
            /// Resume position: values outside 0..3 mean first entry, 0 to 3 mean waiting on the
            /// load, import, aspect or rebuild step, and -2 means finished.
            /// </summary>
            public int propStoreLength;

            public AsyncTaskMethodBuilder<string> builder;

            public EmulatorOptions owner;

            /// <summary>
            /// Key looked up in the owner's ayb map to reuse an existing progress object; when it
            /// is null or not found, a new ProgressInfo is created.
            /// </summary>
            public string progressKey;

            public string sourceName;

            /// <summary>
            /// Source buffer. Only its first length bytes, as computed on first entry, are wrapped
            /// in the stream.
            /// </summary>
            public byte[] data;

            public int loadOptions;

            /// <summary>
            /// Owned by this machine; it is disposed in the finally around the load step only after
            /// that step has finished.
            /// </summary>
            private MemoryStream stream;

            public string target;

            private ToolboxSite site;

            /// <summary>
            /// When false, the import and rebuild steps are skipped and the collector is marked as
            /// needing an import.
            /// </summary>
            public bool startImport;

            private ImageContext imageContext;

            private ConditionScope progressScope;

            private TaskAwaiter awaiter;

            /// <summary>
            /// Holds the site across the rebuild await so the rebuilt factory can be stored on it
            /// after resuming.
            /// </summary>
            private ToolboxSite pendingSite;

            private TaskAwaiter<FunctionFactory> factoryAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.propStoreLength;
                EmulatorOptions emulatorOptions = this.owner;
                string text;
                try
                {
                    // First entry only: sets up the progress scope that every later step and the
                    // final cleanup share.
                    if (num < 0 || num > 3)
                    {
                        this.progressScope = new ConditionScope();
                        this.progressScope.ckl = emulatorOptions;
                        this.progressScope.propStoreLength = StoreResolver.propStoreLength;
                        if (this.progressKey != null)
                        {
                            // TryGetValue writes null into the out field on a miss, so the null
                            // check below also covers an unknown key.
                            emulatorOptions.ayb.TryGetValue(this.progressKey, out this.progressScope.propStoreLength);
                        }
                        if (this.progressScope.propStoreLength == null)
                        {
                            this.progressScope.propStoreLength = new ProgressInfo(emulatorOptions.Transport);
                        }
                    }
                    try
                    {
                        TaskAwaiter taskAwaiter;
                        TaskAwaiter<FunctionFactory> factoryTaskAwaiter;
                        // Jumps back to the await that suspended the machine; the default branch
                        // builds the site, collector and stream on first entry.
                        switch (num)
                        {
                            case 0:
                                break;
                            case 1:
                                goto ResumeAfterImport;
                            case 2:
                                goto ResumeAfterAspect;
                            case 3:
                                goto ResumeAfterBuild;
                            default:
                                this.site = new ToolboxSite();
                                this.site.ckk = this.progressScope;
                                // Creates the local-mode collector named by sourceName; it becomes
                                // the site's collector for the rest of the import.
                                this.site.propStoreLength = emulatorOptions.UnregisterNetwork(CollectorMode.Local, this.sourceName, 0L, null, null, 0L);
                                int length = (int)AddinHelper.JoinDisk(this.data);
                                // The stream covers data[0..length), so any trailing bytes in the
                                // buffer are not read.
                                this.stream = new MemoryStream(this.data, 0, length);
                                break;
                        }
                        try
                        {
                            // A state of 0 means resuming after the load, so the load is not
                            // started again.
                            if (num != 0)
                            {
                                this.site.ckk.propStoreLength.UpdateProgress(0f, MenuItemInfo.JoinDisk(112666));
                                // Loads the stream into the collector while reporting through the
                                // shared progress object. The fourth argument is aws?.Allocate
                                // when ComponentEventArgs.JoinDisk returns true for the effective
                                // mode, otherwise an empty string.
                                taskAwaiter = OutlineFactory.LoadSolution(this.site.propStoreLength, this.stream, this.site.ckk.propStoreLength, ComponentEventArgs.JoinDisk(emulatorOptions.EffectiveMode.Invoke()) ? emulatorOptions.aws?.Allocate : string.Empty, this.loadOptions).GetAwaiter();
                                if (!taskAwaiter.IsCompleted)
                                {
                                    // Suspending with num set to 0 keeps the finally below from
                                    // disposing the stream while the load still reads it.
                                    num = (this.propStoreLength = 0);
                                    this.awaiter = taskAwaiter;
                                    this.builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                taskAwaiter = this.awaiter;
                                this.awaiter = default(TaskAwaiter);
                                num = (this.propStoreLength = -1);
                            }
                            taskAwaiter.GetResult();
                        }
                        finally
                        {
                            // num is negative only once the load has finished or thrown; at 0 the
                            // machine is merely suspending.
                            if (num < 0 && this.stream != null)
                            {
                                this.stream.Dispose();
                            }
                        }
                        // Drops the reference to the disposed stream so later steps cannot use it.
                        this.stream = CommandQueue.propStoreLength;
                        // With no explicit target, the host name is used when it is not blank and
                        // passes EditorHelper.JoinDisk; otherwise the IP address text is used.
                        if (string.IsNullOrEmpty(this.target))
                        {
                            if (!string.IsNullOrWhiteSpace(this.site.propStoreLength.GenerateAction.HostName) && EditorHelper.JoinDisk(this.site.propStoreLength.GenerateAction.HostName, MenuItemInfo.JoinDisk(3397)))
                            {
                                this.target = this.site.propStoreLength.GenerateAction.HostName;
                            }
                            else
                            {
                                this.target = this.site.propStoreLength.GenerateAction.IPAddress.ToString();
                            }
                        }
                        // The chosen target is recorded on OrderStub whether or not persistence is
                        // set up.
                        this.site.propStoreLength.OrderStub.OriginalTarget = this.target;
                        // Without persistence, no aspect provider is created and the collector
                        // keeps its defaults.
                        if (emulatorOptions.IsPersistenceInitialized())
                        {
                            AspectProvider aspectProvider = emulatorOptions.awh.UpdateOptions(this.site.propStoreLength.UpdateFunction(), this.site.propStoreLength.OriginalTarget, "", "", 0L, 0L, CollectorMode.Local);
                            aspectProvider.OriginalTarget = this.target;
                            // Example: with StartNewSessionsAdHocMode true, every import forces a
                            // new session; with it false, an existing session is reused when one
                            // exists.
                            SessionPersistenceMode sessionPersistenceMode = (emulatorOptions.SettingStorage.GetServerSettings().AdHocSettings.StartNewSessionsAdHocMode ? SessionPersistenceMode.ForceNewSession : SessionPersistenceMode.ReuseExistingSessionIfExists);
                            aspectProvider.SaveSelection(sessionPersistenceMode);
                            // The stored update-mode setting is cast straight to DynamicDnsMode,
                            // so the setting's numeric values must match that enum.
                            DynamicDnsMode updateMode = (DynamicDnsMode)emulatorOptions.SettingStorage.GetServerSettings().DynamicDnsSettings.UpdateMode;
                            aspectProvider.PrintOutline(updateMode);
                            this.site.propStoreLength.SelectDockingPane(aspectProvider);
                            this.site.propStoreLength.AggregateRequests = emulatorOptions.awh.AggregateSampleRequests;
                        }
                        // An empty alias leaves the existing AliasName as it is.
                        string alias = StubOptions.UpdateFunction(this.target).Alias;
                        if (!string.IsNullOrEmpty(alias))
                        {
                            this.site.propStoreLength.GenerateAction.AliasName = alias;
                        }
                        // First() and Last() throw on an empty SampleSets; that exception reaches
                        // the outer catch and faults the returned task. The start and stop times
                        // are the keys of the first and last entries in enumeration order.
                        this.site.propStoreLength.FirstStartedAt = this.site.propStoreLength.Entities.SampleSets.First().Key;
                        this.site.propStoreLength.StoppedAt = this.site.propStoreLength.Entities.SampleSets.Last().Key;
                        // The non-import path skips the import, aspect and rebuild steps and goes
                        // straight to the shared ending at Pause, so imageContext stays null.
                        if (!this.startImport)
                        {
                            this.site.propStoreLength.OrderStub.ViewBookmark();
                            this.site.propStoreLength.RequiresImportToStart = true;
                            goto Pause;
                        }
                        this.imageContext = new ImageContext();
                        this.imageContext.site = this.site;
                        this.imageContext.site.ckk.propStoreLength.UpdateProgress(0f, MenuItemInfo.JoinDisk(112725));
                        // The import runs on a worker thread; state 1 marks this await.
                        taskAwaiter = Task.Run(new Action(this.imageContext.site.JoinDisk)).GetAwaiter();
                        if (!taskAwaiter.IsCompleted)
                        {
                            num = (this.propStoreLength = 1);
                            this.awaiter = taskAwaiter;
                            this.builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
                            return;
                        }
                        goto AfterImport;
                    ResumeAfterImport:
                        taskAwaiter = this.awaiter;
                        this.awaiter = default(TaskAwaiter);
                        num = (this.propStoreLength = -1);
                    AfterImport:
                        taskAwaiter.GetResult();
                        // Cancellation is checked after the import and again after the aspect
                        // step. A cancelled run deletes its session when persistence exists and
                        // returns PageInfo.propStoreLength instead of a collector ID. It skips
                        // Pause, but the finally below still schedules the progress disposal.
                        if (this.imageContext.site.ckk.propStoreLength.CancelTokenSource.IsCancellationRequested)
                        {
                            if (emulatorOptions.IsPersistenceInitialized())
                            {
                                emulatorOptions.DeleteSession(this.imageContext.site.propStoreLength.SessionID);
                            }
                            text = PageInfo.propStoreLength;
                            goto Done;
                        }
                        this.imageContext.propStoreLength = this.imageContext.site.propStoreLength.SessionID;
                        // The second worker step, RemoveAspect, runs on the same site; state 2
                        // marks this await.
                        taskAwaiter = Task.Run(new Action(this.imageContext.site.RemoveAspect)).GetAwaiter();
                        if (!taskAwaiter.IsCompleted)
                        {
                            num = (this.propStoreLength = 2);
                            this.awaiter = taskAwaiter;
                            this.builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
                            return;
                        }
                        goto AfterAspect;
                    ResumeAfterAspect:
                        taskAwaiter = this.awaiter;
                        this.awaiter = default(TaskAwaiter);
                        num = (this.propStoreLength = -1);
                    AfterAspect:
                        taskAwaiter.GetResult();
                        if (this.imageContext.site.ckk.propStoreLength.CancelTokenSource.IsCancellationRequested)
                        {
                            if (emulatorOptions.IsPersistenceInitialized())
                            {
                                emulatorOptions.DeleteSession(this.imageContext.site.propStoreLength.SessionID);
                            }
                            text = PageInfo.propStoreLength;
                            goto Done;
                        }
                        // Closes the collector and clears the site's reference to it; it is then
                        // rebuilt from the saved session ID on a worker thread (state 3).
                        this.imageContext.site.propStoreLength.Close(false);
                        this.imageContext.site.propStoreLength = SelectionScope.propStoreLength;
                        this.pendingSite = this.imageContext.site;
                        factoryTaskAwaiter = Task.Run(new Func<FunctionFactory>(this.imageContext.JoinDisk)).GetAwaiter();
                        if (!factoryTaskAwaiter.IsCompleted)
                        {
                            num = (this.propStoreLength = 3);
                            this.factoryAwaiter = factoryTaskAwaiter;
                            this.builder.AwaitUnsafeOnCompleted(ref factoryTaskAwaiter, ref this);
                            return;
                        }
                        goto AfterBuild;
                    ResumeAfterBuild:
                        factoryTaskAwaiter = this.factoryAwaiter;
                        this.factoryAwaiter = default(TaskAwaiter<FunctionFactory>);
                        num = (this.propStoreLength = -1);
                    AfterBuild:
                        this.pendingSite.propStoreLength = factoryTaskAwaiter.GetResult();
                        this.pendingSite = null;
                        this.imageContext = null;
                    // Shared ending for the imported and the non-imported paths. It pauses the
                    // collector, notifies awl when present, closes the project and moves progress
                    // to 1.
                    Pause:
                        this.site.propStoreLength.Status = CollectorStatus.Paused;
                        emulatorOptions.awl?.OrderStub(this.site.propStoreLength, this.site.propStoreLength.GenerateAction, 0);
                        emulatorOptions.CloseProject(this.site.propStoreLength);
                        this.site.ckk.propStoreLength.UpdateProgress(1f, PageInfo.propStoreLength);
                        // On success the result is the collector's ID.
                        text = this.site.propStoreLength.CollectorID;
                    }
                    finally
                    {
                        // Runs on every exit except a suspension, including cancellation and
                        // exceptions. It starts the delayed progress disposal and hands that task
                        // to FormContextConfigToken.RemoveAspect, with the owner's axb.Invoke as
                        // the Action<Exception> argument.
                        if (num < 0)
                        {
                            FormContextConfigToken.RemoveAspect(Task.Run(new Func<Task>(this.progressScope.JoinDisk)), new Action<Exception>(emulatorOptions.axb.Invoke));
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any exception from a step, including one rethrown by GetResult after a
                    // faulted await, faults the returned task; -2 marks the machine finished.
                    this.propStoreLength = -2;
                    this.builder.SetException(exception);
                    return;
                }
            Done:
                this.propStoreLength = -2;
                this.builder.SetResult(text);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                // Gives the builder the boxed copy of this machine, so later resumptions update
                // that copy rather than a stale struct value.
                this.builder.SetStateMachine(stateMachine);
            }
        }

        private sealed class FileType
        {
            /// <summary>
            /// Integer ID passed to the owner's awh.DeleteCommand.
            /// </summary>
            public int propStoreLength;

            public EmulatorOptions owner;

            internal void JoinDisk()
            {
                this.owner.awh.DeleteCommand(this.propStoreLength);
            }
        }

        /// <summary>
        /// Carries a session ID into a worker-thread call of the owner's DeleteSession.
        /// </summary>
        private sealed class FileManager
        {
            public string propStoreLength;

            public EmulatorOptions owner;

            internal string JoinDisk()
            {
                return this.owner.DeleteSession(this.propStoreLength);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct Registry : IAsyncStateMachine
        {
            public int propStoreLength;

            public AsyncTaskMethodBuilder<string> builder;

            public EmulatorOptions owner;

            public string sessionId;

            private TaskAwaiter<string> awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.propStoreLength;
                EmulatorOptions emulatorOptions = this.owner;
                string result;
                try
                {
                    TaskAwaiter<string> taskAwaiter;
                    // Any state other than 0 is first entry, which starts the worker-thread
                    // delete; state 0 resumes with the stored awaiter.
                    if (num != 0)
                    {
                        FileManager fileManager = new FileManager();
                        fileManager.owner = emulatorOptions;
                        fileManager.propStoreLength = this.sessionId;
                        taskAwaiter = Task.Run(new Func<string>(fileManager.JoinDisk)).GetAwaiter();
                        if (!taskAwaiter.IsCompleted)
                        {
                            num = (this.propStoreLength = 0);
                            this.awaiter = taskAwaiter;
                            this.builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        taskAwaiter = this.awaiter;
                        this.awaiter = default(TaskAwaiter<string>);
                        num = (this.propStoreLength = -1);
                    }
                    // GetResult rethrows a failure from DeleteSession, so the catch below faults
                    // the returned task instead of producing a result.
                    result = taskAwaiter.GetResult();
                }
                catch (Exception exception)
                {
                    this.propStoreLength = -2;
                    this.builder.SetException(exception);
                    return;
                }
                this.propStoreLength = -2;
                this.builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Predicate closure: compares a FunctionFactory's SessionID with the captured string
        /// through SelectionContext.JoinDisk.
        /// </summary>
        private sealed class TreeNodeDictionary
        {
            public string propStoreLength;

            internal bool JoinDisk(FunctionFactory propStoreLength)
            {
                return SelectionContext.JoinDisk(propStoreLength.SessionID, this.propStoreLength);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct ActionEditor : IAsyncStateMachine
        {
            public int propStoreLength;

            public AsyncTaskMethodBuilder<string> builder;

            public EmulatorOptions owner;

            public string licenseTarget;

            private TaskAwaiter<bool> awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.propStoreLength;
                EmulatorOptions emulatorOptions = this.owner;
                string result;
                try
                {
                    TaskAwaiter<bool> taskAwaiter;
                    if (num != 0)
                    {
                        Func<AssistantFactory> getCurrentLicense = emulatorOptions.GetCurrentLicense;
                        // When GetCurrentLicense is unset, ServerCollection.propStoreLength is
                        // used in its place.
                        AssistantFactory license = (getCurrentLicense == null) ? ServerCollection.propStoreLength : getCurrentLicense.Invoke();
                        // The license must be present, entitled and OK. Otherwise the hub is not
                        // called and the result is the same value a refused request returns.
                        if (license != null && license.Entitled && license.IsOK)
                        {
                            // Passes the key code, target and aws.Allocate to the hub; state 0
                            // marks this await.
                            taskAwaiter = emulatorOptions.awi.EnableMagnetoFromLicense(license.LicenseKeyCode, this.licenseTarget, emulatorOptions.aws.Allocate).GetAwaiter();
                            if (!taskAwaiter.IsCompleted)
                            {
                                num = (this.propStoreLength = 0);
                                this.awaiter = taskAwaiter;
                                this.builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            result = MenuItemInfo.JoinDisk(112835);
                            goto Done;
                        }
                    }
                    else
                    {
                        taskAwaiter = this.awaiter;
                        this.awaiter = default(TaskAwaiter<bool>);
                        num = (this.propStoreLength = -1);
                    }
                    // true gives the value from MenuItemInfo.JoinDisk(112778); false gives the
                    // same value as the license-rejected path.
                    if (taskAwaiter.GetResult())
                    {
                        result = MenuItemInfo.JoinDisk(112778);
                    }
                    else
                    {
                        result = MenuItemInfo.JoinDisk(112835);
                    }
                }
                catch (Exception exception)
                {
                    this.propStoreLength = -2;
                    this.builder.SetException(exception);
                    return;
                }
            Done:
                this.propStoreLength = -2;
                this.builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Predicate closure over a session snapshot. Only Magneto-mode factories can match, and a
        /// match needs ViewBookmark equal to the snapshot's HubSessionID.
        /// </summary>
        private sealed class ConnectionTable
        {
            public ISessionSnapshot propStoreLength;

            internal bool JoinDisk(FunctionFactory propStoreLength)
            {
                if (propStoreLength.ass == CollectorMode.Magneto)
                {
                    return propStoreLength.ViewBookmark == this.propStoreLength.HubSessionID;
                }
                return false;
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct AspectSettings : IAsyncStateMachine
        {
            public int propStoreLength;

            public AsyncTaskMethodBuilder builder;

            public EmulatorOptions owner;

            private TaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.propStoreLength;
                EmulatorOptions emulatorOptions = this.owner;
                try
                {
                    TaskAwaiter taskAwaiter;
                    if (num != 0)
                    {
                        Seldevel.Controller.MagHubService hub = emulatorOptions.awi;
                        MagHubClient.SentinelClient sentinelClient = (hub == null) ? null : hub.SentinelClient;
                        // Falls back to PageInfo.propStoreLength when there is no hub or no
                        // sentinel client.
                        string text = (sentinelClient == null) ? PageInfo.propStoreLength : sentinelClient.SentinelUniqueID;
                        // Factories are closed and agent settings cleared only when a sentinel ID
                        // is found.
                        if (!string.IsNullOrEmpty(text))
                        {
                            // ToList copies the values first, so the loop does not enumerate the
                            // dictionary itself while Close runs.
                            foreach (FunctionFactory functionFactory in emulatorOptions.axw.Values.ToList())
                            {
                                functionFactory.Close(false);
                            }
                            emulatorOptions.SettingStorage.ClearAgentSettings();
                        }
                        // DeleteSentinel is called whenever a Magneto client exists, even if the
                        // clearing step above was skipped.
                        if (emulatorOptions.awi.MagnetoClient != null)
                        {
                            taskAwaiter = emulatorOptions.DeleteSentinel(text).GetAwaiter();
                            if (!taskAwaiter.IsCompleted)
                            {
                                num = (this.propStoreLength = 0);
                                this.awaiter = taskAwaiter;
                                this.builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
                                return;
                            }
                            taskAwaiter.GetResult();
                        }
                    }
                    else
                    {
                        taskAwaiter = this.awaiter;
                        this.awaiter = default(TaskAwaiter);
                        num = (this.propStoreLength = -1);
                        taskAwaiter.GetResult();
                    }
                    // Reached after the delete completes, or straight away when there is no
                    // Magneto client.
                    emulatorOptions.awi.UpdateMagHubClients(false);
                }
                catch (Exception exception)
                {
                    this.propStoreLength = -2;
                    this.builder.SetException(exception);
                    return;
                }
                this.propStoreLength = -2;
                this.builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct DeploymentToken : IAsyncStateMachine
        {
            public int propStoreLength;

            public AsyncTaskMethodBuilder<IEnumerable<ClientSentinelInfo>> builder;

            public EmulatorOptions owner;

            private TaskAwaiter<MagHubShared.SentinelInfo[]> awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.propStoreLength;
                EmulatorOptions emulatorOptions = this.owner;
                IEnumerable<ClientSentinelInfo> result;
                try
                {
                    TaskAwaiter<MagHubShared.SentinelInfo[]> taskAwaiter;
                    if (num != 0)
                    {
                        // When DisableDockingPane returns true, or there is no hub or Magneto
                        // client, the result is EmulatorSet.propStoreLength and nothing is stored.
                        if (emulatorOptions.DisableDockingPane())
                        {
                            result = EmulatorSet.propStoreLength;
                            goto Done;
                        }
                        Seldevel.Controller.MagHubService hub = emulatorOptions.awi;
                        MagHubClient.MagnetoClient magnetoClient = (hub == null) ? WindowStack.propStoreLength : hub.MagnetoClient;
                        if (magnetoClient == null)
                        {
                            result = EmulatorSet.propStoreLength;
                            goto Done;
                        }
                        taskAwaiter = magnetoClient.GetClusterSentinels().GetAwaiter();
                        if (!taskAwaiter.IsCompleted)
                        {
                            num = (this.propStoreLength = 0);
                            this.awaiter = taskAwaiter;
                            this.builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        taskAwaiter = this.awaiter;
                        this.awaiter = default(TaskAwaiter<MagHubShared.SentinelInfo[]>);
                        num = (this.propStoreLength = -1);
                    }
                    MagHubShared.SentinelInfo[] sentinels = taskAwaiter.GetResult();
                    List<ClientSentinelInfo> list;
                    // A null reply gives XmlFileManager.propStoreLength; otherwise each
                    // SentinelInfo is converted to a ClientSentinelInfo.
                    if (sentinels == null)
                    {
                        list = XmlFileManager.propStoreLength;
                    }
                    else
                    {
                        IEnumerable<ClientSentinelInfo> source = sentinels.Select(new Func<MagHubShared.SentinelInfo, ClientSentinelInfo>(di.propStoreLength.GenerateAction));
                        list = (source == null) ? XmlFileManager.propStoreLength : source.ToList();
                    }
                    // A null list is returned as is and leaves the stored settings untouched.
                    if (list != null)
                    {
                        // Orders by a string key, so the stored list and the returned list have
                        // the same order.
                        list = list.OrderBy(new Func<ClientSentinelInfo, string>(di.propStoreLength.ReplaceControl)).ToList();
                        MagHubClientSettings magHubClientSettings = emulatorOptions.SettingStorage.GetMagHubClientSettings();
                        // Clear, AddRange and save happen under a lock on the settings object, so
                        // other code that locks the same object never sees the list half replaced.
                        lock (magHubClientSettings)
                        {
                            magHubClientSettings.SentinelInfos.Clear();
                            magHubClientSettings.SentinelInfos.AddRange(list);
                            emulatorOptions.SettingStorage.SaveMagHubClientSettings(magHubClientSettings);
                        }
                    }
                    // The result is the same sorted list that was saved.
                    result = list;
                }
                catch (Exception exception)
                {
                    this.propStoreLength = -2;
                    this.builder.SetException(exception);
                    return;
                }
            Done:
                this.propStoreLength = -2;
                this.builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Predicate closure: matches an accepted-request message to the captured request by
        /// comparing RequestGuid values through SelectionContext.JoinDisk.
        /// </summary>
        private sealed class PackageFactory
        {
            public LndRequestMessage propStoreLength;

            internal bool JoinDisk(LndRequestAcceptedMessage propStoreLength)
            {
                return SelectionContext.JoinDisk(propStoreLength.RequestGuid, this.propStoreLength.RequestGuid);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private partial struct QueueProvider : IAsyncStateMachine
        {
            public int propStoreLength;

            /// <summary>
            /// Completes with a bool once the request has been handled.
            /// </summary>
            public AsyncTaskMethodBuilder<bool> builder;

            public EmulatorOptions owner;

            public long requestValue;

            public string requestName;

            public bool firstOption;

            public bool secondOption;

            public bool thirdOption;

            public bool fourthOption;

            /// <summary>
            /// Holds the pending awaiter for the accepted-request reply while the machine is
            /// suspended.
            /// </summary>
            private TaskAwaiter<LndRequestAcceptedMessage> replyAwaiter;
        }
    }
}
