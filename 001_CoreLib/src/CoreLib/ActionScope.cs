/*
 * Turns a file path into a deferred import. JoinDisk picks a route by the file's extension, and
 * each route creates the new squad at once. The loading work sits in a Lazy task that starts only
 * when ImportTask.Value is first read. The archive route loads the matching zip entries one at a
 * time and rewrites the saved workspace JSON to use the new session IDs. The legacy route parses
 * workspace XML and awaits a StoreSettings operation.
 */
namespace CoreLib
{
    using ICSharpCode.SharpZipLib.Zip;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Seldevel.Controller;
    using Seldevel.Persistence;
    using Seldevel.ViewModel;

    /// <summary>
    /// Provides a mechanism for importing legacy project files.
    /// </summary>
    public static class ActionScope
    {
        /// <summary>
        /// Extensions that SelectionContext.JoinDisk accepts against the
        /// MenuItemInfo.JoinDisk(4419) string take the legacy XML route; every other file is opened
        /// as a zip archive.
        /// </summary>
        public static ViewAttribute JoinDisk(IPingServer pingServer, string filePath, bool flag, Action<Exception> onError)
        {
            if (SelectionContext.JoinDisk(Path.GetExtension(filePath), MenuItemInfo.JoinDisk(4419)))
            {
                return ImportLegacyWorkspace(pingServer, filePath, flag, onError);
            }

            return ImportSessionArchive(pingServer, filePath, flag, onError);
        }

        private static ViewAttribute ImportSessionArchive(IPingServer pingServer, string filePath, bool flag, Action<Exception> onError)
        {
            // The archive is opened here but closed only in the lazy task's finally block, so it
            // stays open until that task runs.
            ZipFile archive = new ZipFile(filePath);

            string workspaceJson = TextFileProvider.RemoveAspect(archive, MenuItemInfo.JoinDisk(4428));
            WorkspaceState workspaceState = WorkspaceState.FromJson(workspaceJson);

            ISquad squad = pingServer.StartNewSquad(workspaceState.SquadDescription);

            // Only entries that pass the extension check are loaded; their count sets Count and is
            // the denominator for overall progress.
            List<ICSharpCode.SharpZipLib.Zip.ZipEntry> entries = TextFileProvider.OrderStub(archive).Where(entry => SelectionContext.JoinDisk(Path.GetExtension(entry.Name), MenuItemInfo.JoinDisk(73474))).ToList();
            PathEditor operation = new PathEditor() { Count = entries.Count };
            CancellationTokenSource cancellation = operation.CancelToken;

            Lazy<Task<FunctionToken>> importTask = new Lazy<Task<FunctionToken>>(async () =>
            {
                int index;

                try
                {
                    for (index = 0; index < entries.Count; index++)
                    {
                        // This check sits outside the per-entry try, so cancellation here leaves
                        // the loop, the finally closes the archive, and the task ends as
                        // cancelled.
                        cancellation.Token.ThrowIfCancellationRequested();

                        try
                        {
                            ICSharpCode.SharpZipLib.Zip.ZipEntry entry = entries[index];
                            string sessionName = Path.GetFileNameWithoutExtension(entry.Name);
                            byte[] content = TextFileProvider.JoinDisk(archive, entry);

                            global::Seldevel.Model.IProgressInfo progressInfo = pingServer.CreateProgressInfo();
                            try
                            {
                                // Wraps each loader report for the whole operation. With a
                                // message, the MenuItemInfo.JoinDisk(76160) format gets the
                                // one-based entry number, the entry count and that message; for
                                // the third of five entries that is 3 and 5. Without a message,
                                // PageInfo.pageHtml is sent.
                                progressInfo.ProgressChanged += (args) =>
                                {
                                    string statusMessage = PageInfo.pageHtml;
                                    if (args.StatusMessage != null)
                                    {
                                        statusMessage = string.Format(MenuItemInfo.JoinDisk(76160), (index + 1), entries.Count, args.StatusMessage);
                                    }

                                    operation.OnProgress(new global::Seldevel.Model.ProgressChangedEventArgs() { ProgressPercent = args.ProgressPercent, StatusMessage = statusMessage });
                                };

                                cancellation.Token.Register(progressInfo.Cancel);

                                string collectorID = await pingServer.LoadPP2(content, progressInfo.LoaderID, -1, true, sessionName, PageInfo.pageHtml);

                                ICollector collector = pingServer.GetCollectorByID(collectorID);
                                if (collector != null)
                                {
                                    _ = collector.SetPersistenceMode(SessionPersistenceMode.PersistLocally);
                                }

                                // Every occurrence of the entry's base name in the JSON becomes
                                // the collector's SessionID, or PageInfo.pageHtml when no
                                // collector was found, so the state parsed after the loop refers
                                // to the loaded sessions.
                                workspaceJson = workspaceJson.Replace(sessionName, (collector != null) ? collector.SessionID : PageInfo.pageHtml);

                                // With 4 entries, finishing index 1 reports (1 + 1) / 4 * 100 = 50
                                // percent; the float literal keeps the division from truncating.
                                operation.OnProgress(new global::Seldevel.Model.ProgressChangedEventArgs() { ProgressPercent = ((index + 1f) / entries.Count) * 100f });
                            }
                            catch (Exception ex)
                            {
                                // A failing entry, including cancellation raised inside the loader
                                // call, goes to onError and the loop moves to the next entry.
                                onError(ex);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception ex)
                        {
                            onError(ex);
                        }
                    }

                    // Checked again because per-entry cancellations were absorbed above, so a
                    // cancelled import yields no state.
                    cancellation.Token.ThrowIfCancellationRequested();
                    workspaceState = WorkspaceState.FromJson(workspaceJson);
                    workspaceState.SquadGuid = squad.Guid.ToString();
                    workspaceState.SquadDescription = squad.Description;

                    return new FunctionToken() { NewSquad = squad, WorkspaceState = workspaceState };
                }
                finally
                {
                    archive.Close();
                }
            });

            return new ViewAttribute() { ImportOperation = operation, ImportTask = importTask };
        }

        private static ViewAttribute ImportLegacyWorkspace(IPingServer pingServer, string filePath, bool flag, Action<Exception> onError)
        {
            string workspaceXml = global::Utils.NetworkResolverConfigToken.JoinDisk(filePath);

            ISquad squad = pingServer.StartNewSquad(Path.GetFileNameWithoutExtension(filePath));

            // Parse failures, including ComponentStack, are thrown here before any task exists, so
            // they reach the caller rather than onError.
            ProjectInfo project = ProjectInfo.JoinDisk(workspaceXml);

            // Gets the file's path without its extension; for example, dir/work.ext gives
            // dir/work.
            StoreSettings operation = new StoreSettings(Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath)), project, pingServer, flag);

            Lazy<Task<FunctionToken>> importTask = new Lazy<Task<FunctionToken>>(async () =>
            {
                AspectStream result = await operation.ImportTask.Value;
                WorkspaceState workspaceState = new WorkspaceState() { SquadGuid = squad.Guid.ToString(), SquadDescription = squad.Description };

                return new FunctionToken() { NewSquad = squad, WorkspaceState = workspaceState, LegacyWorkspaceResult = result };
            });

            return new ViewAttribute() { ImportOperation = operation, ImportTask = importTask };
        }
    }
}
