using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.ProxyServer.API.ServiceModels;
using Deadline.Reports;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// Settings that can name one of their kind the primary (the primary Pulse, the primary Balancer).
    /// </summary>
    public interface IPrimarySettings : IStoredDocument
    {
        bool Primary { get; set; }

        /// <summary>
        /// The part of the farm that has one primary (a region); the whole farm unless the settings say otherwise.
        /// </summary>
        string PrimaryScope => "";
    }

    /// <summary>
    /// The info and the settings of one program by name; either is null when none is stored.
    /// </summary>
    public class InfoSettings<TInfo, TSettings>
    {
        public TInfo Info { get; set; }

        public TSettings Settings { get; set; }
    }

    /// <summary>
    /// The infos, settings and histories of the programs of one kind that run on several machines, by name; where
    /// their settings can name a primary, at most one of each scope is.
    /// </summary>
    public abstract class InfoSettingsStorage<TInfo, TSettings, TInfoSettings>
        where TInfo : class, IStoredDocument
        where TSettings : class, IStoredDocument
        where TInfoSettings : InfoSettings<TInfo, TSettings>, new()
    {
        private static readonly object s_lock = new object();

        private readonly HistoryStorage m_history;
        private readonly string m_kind;

        protected InfoSettingsStorage( MongoDatabase database, string kind )
        {
            m_kind = kind;
            Infos = new TrackedStorage<TInfo>( database, kind + "Info" );
            Settings = new TrackedStorage<TSettings>( database, kind + "Settings" );
            m_history = new HistoryStorage( database );
        }

        public TrackedStorage<TInfo> Infos { get; }

        public TrackedStorage<TSettings> Settings { get; }

        /// <summary>
        /// The names that have an info or settings.
        /// </summary>
        public string[] GetNames()
        {
            return Infos.GetAll().Select( i => i.ID ).Union( Settings.GetAll().Select( s => s.ID ) ).OrderBy( n => n ).ToArray();
        }

        public bool Exists( string name )
        {
            return Infos.Get( name ) != null || Settings.Get( name ) != null;
        }

        /// <summary>
        /// The info and settings of each of the names that has either; of every one when no names are given.
        /// </summary>
        public TInfoSettings[] GetInfoSettings( IEnumerable<string> names )
        {
            return ( names ?? GetNames() ).Select( n => new TInfoSettings { Info = Infos.Get( n ), Settings = Settings.Get( n ) } )
                .Where( i => i.Info != null || i.Settings != null ).ToArray();
        }

        /// <summary>
        /// The settings of the primary of the scope, or null when none is the primary.
        /// </summary>
        public TSettings GetPrimarySettings( string scope = "" )
        {
            return Settings.GetAll().FirstOrDefault( s => s is IPrimarySettings p && p.Primary && p.PrimaryScope == ( scope ?? "" ) );
        }

        /// <summary>
        /// Saves the settings. When one of them is the primary of its scope (the last one, if several say so), the
        /// one that was the primary there before no longer is.
        /// </summary>
        public void SaveSettings( params TSettings[] settings )
        {
            lock( s_lock )
            {
                IPrimarySettings[] primaries = settings.OfType<IPrimarySettings>().Where( s => s.Primary ).GroupBy( s => s.PrimaryScope ).Select( g => g.Last() ).ToArray();
                foreach( IPrimarySettings s in settings.OfType<IPrimarySettings>() )
                {
                    s.Primary = primaries.Contains( s );
                }
                Settings.Save( settings );
                TSettings[] others = Settings.GetAll().Where( s => s is IPrimarySettings o && o.Primary && primaries.Any( p => p.ID != o.ID && p.PrimaryScope == o.PrimaryScope ) ).ToArray();
                Array.ForEach( others, s => ( (IPrimarySettings)s ).Primary = false );
                Settings.Save( others );
            }
        }

        /// <summary>
        /// Makes newPrimary the primary of its scope if oldPrimary still is (no name when none is); false when it isn't,
        /// or newPrimary has no settings.
        /// </summary>
        public bool UpdatePrimary( string oldPrimary, string newPrimary )
        {
            lock( s_lock )
            {
                TSettings settings = Settings.Get( newPrimary );
                if( !( settings is IPrimarySettings primary ) || ( GetPrimarySettings( primary.PrimaryScope )?.ID ?? "" ) != ( oldPrimary ?? "" ) )
                {
                    return false;
                }
                primary.Primary = true;
                SaveSettings( settings );
                return true;
            }
        }

        /// <summary>
        /// Deletes the infos and settings of those names; true when there was one.
        /// </summary>
        public bool Delete( string[] names )
        {
            return Infos.Delete( names ) | Settings.Delete( names );
        }

        /// <summary>
        /// The ones whose info or settings were saved since the caller's LastAutoUpdate, and those deleted since its
        /// LastDeletion (everything when it sends nothing).
        /// </summary>
        public TModel GetModified<TModel>( TModel since ) where TModel : ModifiedModel<TInfoSettings>, new()
        {
            DateTime now = DateTime.Now;
            DateTime update = since?.LastAutoUpdate ?? DateTime.MinValue;
            DateTime deletion = since?.LastDeletion ?? DateTime.MinValue;
            IEnumerable<string> modified = Infos.GetModifiedSince( update ).Select( i => i.ID ).Union( Settings.GetModifiedSince( update ).Select( s => s.ID ) );
            return new TModel
            {
                LastAutoUpdate = now,
                LastDeletion = now,
                Modified = GetInfoSettings( modified.ToArray() ).ToList(),
                Deleted = Infos.GetDeletedSince( deletion ).Union( Settings.GetDeletedSince( deletion ) ).ToList(),
            };
        }

        public HistoryCollection GetHistory( string name )
        {
            return m_history.GetHistory( m_kind + "_" + name );
        }

        public void AddHistoryEntries( string name, HistoryEntry[] entries, int maxEntries )
        {
            m_history.AddHistoryEntries( m_kind + "_" + name, entries, maxEntries );
        }
    }
}
