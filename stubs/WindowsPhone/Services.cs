// Stand-in of the phone's services that the app calls: Microsoft.Phone.Shell (PhoneApplicationService,
// ShellTile, StandardTileData), System.IO.IsolatedStorage.IsolatedStorageSettings, Microsoft.Phone.Info
// (DeviceExtendedProperties), Microsoft.Phone.Notification (HttpNotificationChannel), XNA's MediaLibrary,
// Microsoft.Phone.Tasks.WebBrowserTask and System.Windows.MessageBox. What the phone keeps between runs is
// kept in the phone's folder (XDG_DATA_HOME, set by the host); settings go to .NET's own isolated storage.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Microsoft.Phone
{
    /// <summary>The phone's own folder (stand-in): where the phone keeps tiles, channels, pictures and its id.</summary>
    internal static class PhoneFolder
    {
        public static string Path
        {
            get
            {
                var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string File(string name) { return System.IO.Path.Combine(Path, name); }

        public static XElement Load(string name, string root)
        {
            var file = File(name);
            return System.IO.File.Exists(file) ? XElement.Load(file) : new XElement(root);
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public sealed class LaunchingEventArgs : EventArgs { }
    public sealed class ClosingEventArgs : EventArgs { }
    public sealed class DeactivatedEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        static PhoneApplicationService _current;

        public PhoneApplicationService()
        {
            _current = this;
            State = new Dictionary<string, object>();
        }

        public static PhoneApplicationService Current { get { return _current ?? new PhoneApplicationService(); } }

        public IDictionary<string, object> State { get; private set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        // Host side: the phone raises these as the user starts or closes the app.
        public void RaiseLaunching() { if (Launching != null) Launching(this, new LaunchingEventArgs()); }

        public void RaiseClosing()
        {
            if (Closing != null) Closing(this, new ClosingEventArgs());
            IsolatedStorageSettings.SaveIfLoaded();
        }
    }

    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class StandardTileData : ShellTileData
    {
        public int? Count { get; set; }
        public Uri BackgroundImage { get; set; }
        public string BackTitle { get; set; }
        public string BackContent { get; set; }
    }

    /// <summary>A Start tile; pinned tiles are kept in the phone's folder (ShellTiles.xml).</summary>
    public sealed class ShellTile
    {
        const string FileName = "ShellTiles.xml";
        static List<ShellTile> _tiles;

        ShellTile(Uri navigationUri) { NavigationUri = navigationUri; TileData = new StandardTileData(); }

        public Uri NavigationUri { get; private set; }

        /// <summary>Stand-in extra (host side): what the tile shows.</summary>
        public StandardTileData TileData { get; private set; }

        /// <summary>The app's tiles; the first is its primary tile at "/".</summary>
        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { lock (typeof(ShellTile)) return Tiles.ToArray(); }
        }

        static List<ShellTile> Tiles
        {
            get
            {
                if (_tiles != null) return _tiles;
                _tiles = new List<ShellTile>();
                foreach (var e in PhoneFolder.Load(FileName, "Tiles").Elements("Tile"))
                {
                    var tile = new ShellTile(new Uri((string)e.Attribute("Uri"), UriKind.Relative));
                    var d = tile.TileData;
                    d.Title = (string)e.Attribute("Title");
                    d.Count = (int?)e.Attribute("Count");
                    d.BackgroundImage = ToUri((string)e.Attribute("BackgroundImage"));
                    d.BackTitle = (string)e.Attribute("BackTitle");
                    d.BackContent = (string)e.Attribute("BackContent");
                    _tiles.Add(tile);
                }
                if (_tiles.Count == 0) _tiles.Add(new ShellTile(new Uri("/", UriKind.Relative)));
                return _tiles;
            }
        }

        static Uri ToUri(string s) { return s == null ? null : new Uri(s, UriKind.RelativeOrAbsolute); }

        static void SaveAll()
        {
            new XElement("Tiles", _tiles.Select(t => new XElement("Tile",
                new XAttribute("Uri", t.NavigationUri.OriginalString),
                t.TileData.Title == null ? null : new XAttribute("Title", t.TileData.Title),
                t.TileData.Count == null ? null : new XAttribute("Count", t.TileData.Count),
                t.TileData.BackgroundImage == null ? null : new XAttribute("BackgroundImage", t.TileData.BackgroundImage.OriginalString),
                t.TileData.BackTitle == null ? null : new XAttribute("BackTitle", t.TileData.BackTitle),
                t.TileData.BackContent == null ? null : new XAttribute("BackContent", t.TileData.BackContent))))
                .Save(PhoneFolder.File(FileName));
        }

        /// <summary>Pins a secondary tile; an address that is already pinned throws, as on the phone.</summary>
        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            if (navigationUri == null) throw new ArgumentNullException("navigationUri");
            lock (typeof(ShellTile))
            {
                if (Tiles.Any(t => t.NavigationUri.OriginalString == navigationUri.OriginalString))
                    throw new InvalidOperationException("Tiles can only be created when the application is in the foreground, and only once for each address.");
                var tile = new ShellTile(navigationUri);
                _tiles.Add(tile);
                tile.Update(initialData);
            }
        }

        /// <summary>Changes what the tile shows; properties left null keep their value.</summary>
        public void Update(ShellTileData data)
        {
            lock (typeof(ShellTile))
            {
                var d = TileData;
                if (data.Title != null) d.Title = data.Title;
                var s = data as StandardTileData;
                if (s != null)
                {
                    if (s.Count != null) d.Count = s.Count;
                    if (s.BackgroundImage != null) d.BackgroundImage = s.BackgroundImage;
                    if (s.BackTitle != null) d.BackTitle = s.BackTitle;
                    if (s.BackContent != null) d.BackContent = s.BackContent;
                }
                SaveAll();
            }
        }

        public void Delete()
        {
            lock (typeof(ShellTile))
            {
                if (this == Tiles[0]) throw new InvalidOperationException("The primary tile cannot be deleted.");
                _tiles.Remove(this);
                SaveAll();
            }
        }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// The app's settings, saved (type and value of each) to a file in .NET's own isolated storage for the
    /// app and read back at the next run.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        const string FileName = "__ApplicationSettings";
        static IsolatedStorageSettings _app;
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        IsolatedStorageSettings() { }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (typeof(IsolatedStorageSettings))
                {
                    if (_app == null)
                    {
                        _app = new IsolatedStorageSettings();
                        _app.Load();
                    }
                    return _app;
                }
            }
        }

        internal static void SaveIfLoaded() { if (_app != null) _app.Save(); }

        public bool Contains(string key) { return _values.ContainsKey(key); }
        public void Add(string key, object value) { _values.Add(key, value); }

        public object this[string key]
        {
            get { return _values[key]; }
            set { _values[key] = value; }
        }

        public void Save()
        {
            var root = new XElement("Settings");
            lock (_values)
            {
                foreach (var kv in _values)
                {
                    var e = new XElement("Setting", new XAttribute("Key", kv.Key));
                    if (kv.Value != null)
                    {
                        var t = kv.Value.GetType();
                        e.Add(new XAttribute("Type", t.FullName + ", " + t.Assembly.GetName().Name));
                        if (kv.Value is XElement) e.Add(new XElement((XElement)kv.Value));
                        else if (kv.Value is DateTime) e.Value = ((DateTime)kv.Value).ToString("o", CultureInfo.InvariantCulture);
                        else e.Value = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                    }
                    root.Add(e);
                }
            }
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var s = store.CreateFile(FileName))
            {
                root.Save(s);
            }
        }

        void Load()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName)) return;
                XElement root;
                using (var s = store.OpenFile(FileName, FileMode.Open, FileAccess.Read)) root = XElement.Load(s);
                foreach (var e in root.Elements("Setting"))
                {
                    var typeName = (string)e.Attribute("Type");
                    object value = null;
                    if (typeName != null)
                    {
                        // Only values that Convert.ChangeType can make from text, enums, DateTime
                        // and XElement come back here; a setting of any other type, such as a Guid
                        // or a class of the app, is written as text but makes this load throw,
                        // whereas the phone's settings store such values with
                        // DataContractSerializer and read them back.
                        var t = Type.GetType(typeName, true);
                        if (t == typeof(XElement)) value = new XElement(e.Elements().First());
                        else if (t.IsEnum) value = Enum.Parse(t, e.Value);
                        else if (t == typeof(DateTime)) value = DateTime.Parse(e.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                        else value = Convert.ChangeType(e.Value, t, CultureInfo.InvariantCulture);
                    }
                    _values[(string)e.Attribute("Key")] = value;
                }
            }
        }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        /// <summary>"DeviceUniqueId": 20 bytes, made once per phone and kept in the phone's folder.</summary>
        public static object GetValue(string propertyName)
        {
            // Only "DeviceUniqueId" is answered here and every other name throws, whereas the
            // phone also answers names such as "DeviceManufacturer", "DeviceName" and
            // "DeviceTotalMemory".
            if (propertyName != "DeviceUniqueId") throw new ArgumentOutOfRangeException("propertyName");
            lock (typeof(DeviceExtendedProperties))
            {
                var file = PhoneFolder.File("DeviceUniqueId");
                if (!File.Exists(file)) File.WriteAllBytes(file, System.Security.Cryptography.RandomNumberGenerator.GetBytes(20));
                return File.ReadAllBytes(file);
            }
        }
    }
}

namespace Microsoft.Phone.Notification
{
    public class NotificationChannelUriEventArgs : EventArgs
    {
        public NotificationChannelUriEventArgs(Uri channelUri) { ChannelUri = channelUri; }
        public Uri ChannelUri { get; private set; }
    }

    /// <summary>A push channel; opened channels are kept in the phone's folder (PushChannels.xml) until closed.</summary>
    public class HttpNotificationChannel
    {
        const string FileName = "PushChannels.xml";

        public HttpNotificationChannel(string channelName) { ChannelName = channelName; }

        public string ChannelName { get; private set; }
        public Uri ChannelUri { get; private set; }
        public event EventHandler<NotificationChannelUriEventArgs> ChannelUriUpdated;

        public static HttpNotificationChannel Find(string channelName)
        {
            lock (typeof(HttpNotificationChannel))
            {
                var e = PhoneFolder.Load(FileName, "Channels").Elements("Channel").FirstOrDefault(c => (string)c.Attribute("Name") == channelName);
                if (e == null) return null;
                return new HttpNotificationChannel(channelName) { ChannelUri = new Uri((string)e.Attribute("Uri")) };
            }
        }

        /// <summary>Gets a channel address (nothing listens there) and raises ChannelUriUpdated off the UI thread.</summary>
        public void Open()
        {
            if (ChannelUri != null) throw new InvalidOperationException("The channel is already open.");
            ChannelUri = new Uri("http://push.example/" + Guid.NewGuid().ToString("N"));
            Store();
            var uri = ChannelUri;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (ChannelUriUpdated != null) ChannelUriUpdated(this, new NotificationChannelUriEventArgs(uri));
            });
        }

        /// <summary>
        /// The body is empty, so binding has no effect in this stub, whereas on the phone it lets
        /// tile notifications sent to the channel update the app's Start tiles (those under the
        /// given addresses for remote images); UnbindToShellTile below is likewise empty.
        /// </summary>
        public void BindToShellTile(Collection<Uri> baseUri) { }

        public void UnbindToShellTile() { }

        public void Close()
        {
            ChannelUri = null;
            Store();
        }

        void Store()
        {
            lock (typeof(HttpNotificationChannel))
            {
                var root = PhoneFolder.Load(FileName, "Channels");
                root.Elements("Channel").Where(c => (string)c.Attribute("Name") == ChannelName).Remove();
                if (ChannelUri != null)
                {
                    root.Add(new XElement("Channel", new XAttribute("Name", ChannelName), new XAttribute("Uri", ChannelUri)));
                }
                root.Save(PhoneFolder.File(FileName));
            }
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public sealed class Picture
    {
        internal Picture() { }
    }

    public sealed class MediaLibrary
    {
        /// <summary>Writes the picture into the phone's Pictures folder.</summary>
        public Picture SavePicture(string name, Stream source)
        {
            var folder = Microsoft.Phone.PhoneFolder.File("Pictures");
            Directory.CreateDirectory(folder);
            var fileName = Path.GetFileName(name);
            using (var f = File.Create(Path.Combine(folder, fileName))) source.CopyTo(f);
            return new Picture();
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public sealed class WebBrowserTask
    {
        public Uri Uri { get; set; }

        /// <summary>Prints the address the phone's browser would open.</summary>
        public void Show() { Console.WriteLine("WebBrowserTask: " + Uri); }
    }
}

namespace System.Windows
{
    public enum MessageBoxButton { OK = 0, OKCancel = 1 }
    public enum MessageBoxResult { OK = 1 }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText) { return Show(messageBoxText, null, MessageBoxButton.OK); }

        /// <summary>Prints what the phone would show; the user answers OK.</summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.WriteLine("MessageBox: " + (string.IsNullOrEmpty(caption) ? "" : "[" + caption + "] ") + messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}
