/*
 * Watches a directory tree and, on every Changed event, builds a fresh DatabaseDesigner via
 * RemoveAspect and hands it to ConfigCallback subscribers.
 */
using System;
using System.IO;

namespace CoreLib
{
    public class ConfigToken
    {
        private string _tokenStore, _tokenSecret;
        private FileSystemWatcher _watcher;
        public event Action<DatabaseDesigner> ConfigCallback;

        public ConfigToken(string tokenStore, string tokenSecret)
        {
            _tokenStore = tokenSecret;
            _tokenSecret = tokenStore;
            // The watched root is the tokenSecret argument, the same value kept in _tokenStore and
            // passed to ActivatorToken.OrderStub; changes in subdirectories raise events too.
            _watcher = new FileSystemWatcher(tokenSecret);
            _watcher.Path = tokenSecret;
            _watcher.EnableRaisingEvents = true;
            _watcher.IncludeSubdirectories = true;

            _watcher.Changed += _watcher_Changed;

        }

        public DatabaseDesigner RemoveAspect()
        {
            var vault = ActivatorToken.OrderStub(_tokenStore, true);
            return new DatabaseDesigner(_tokenSecret, vault, false);
        }

        private void _watcher_Changed(object sender, FileSystemEventArgs e)
        {
            ConfigCallback?.Invoke(RemoveAspect());
        }
    }
}
