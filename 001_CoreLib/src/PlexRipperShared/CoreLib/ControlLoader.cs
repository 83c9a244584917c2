/*
 * Abstract base for loaders that hold a ping-server data store, display and general settings, a
 * ConditionManager and two column-definition sets. Subclasses supply the settings directory, file
 * opening, the update interval and the concrete DomainEditor. The constructor stores the injected
 * dependencies and creates a fresh ConditionManager. Subclasses pass failures to subscribers
 * through RaiseViewBookmarkEvent.
 */
using System;

using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml.Serialization;

namespace CoreLib
{
    public abstract class ControlLoader : IDisposable
    {
        public Seldevel.Settings.DisplaySettings pageReference;

        protected Seldevel.Controller.IPingServer DataStore;

        private Seldevel.Settings.GeneralSettings _settings;
        /// <summary>
        /// Backs IsLiveScrolling. The constructor sets it true, and only the private setter can
        /// change it.
        /// </summary>
        private bool _loading;

		public readonly ConditionManager Query;

        private DirectoryLoader _colDefs;
		private DirectoryLoader _defaultColDefs;

        public abstract string GetSettingsDirectory();

        public abstract void Open( string settingsFile );

        public abstract TimeSpan GetUpdateTime();

        public abstract void SetUpdateTime( TimeSpan time );

        public abstract DomainEditor ConcreteLoader { get; protected set; }

        public event DatabaseService ViewBookmark;

        public ControlLoader( Seldevel.Controller.IPingServer dataStore, Seldevel.Settings.DisplaySettings settings, Seldevel.Settings.GeneralSettings generalSettings )
        {
            DataStore = dataStore;
			Query = new ConditionManager();
            _loading = true;
            pageReference = settings;
            GeneralSettings = generalSettings;
        }

		/// <summary>
		/// Forwards an exception to the ViewBookmark subscribers. With no subscribers the exception
		/// is dropped without any other report.
		/// </summary>
		protected void RaiseViewBookmarkEvent( Exception ex )
		{
			// The null check avoids a NullReferenceException when nothing has subscribed.
			if( ViewBookmark != null )
			{
				ViewBookmark( ex );
			}
		}

		public Seldevel.Settings.GeneralSettings GeneralSettings
        {
            get
            {
                return _settings;
            }
            set
            {
                _settings = value;
            }
        }

        public bool IsLiveScrolling
        {
            get
            {
                return _loading;
            }
            private set
            {
                _loading = value;
            }
        }
        /// <summary>
        /// Only subclasses can replace either column-definition set. Outside callers can read them
        /// but not reassign them.
        /// </summary>
        public DirectoryLoader ColDefs
        {
            get
            {
                return _colDefs;
            }
            protected set
            {
                _colDefs = value;
            }
        }

        public DirectoryLoader DefaultColDefs
        {
            get
            {
                return _defaultColDefs;
            }
            protected set
            {
                _defaultColDefs = value;
            }
        }

        /// <summary>
        /// Empty by default. Subclasses that own resources override it to release them.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
