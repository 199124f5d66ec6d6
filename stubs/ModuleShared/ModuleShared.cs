// Stand-in for the panel's (AMP's) SDK, ModuleShared, which can't be had here: only the types and members
// that srcdsModule uses, written from their callers, and the plain services that the host hands in.
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace ModuleShared
{
    public class WebSettingAttribute : Attribute
    {
        /// <summary>
        /// The command-line parameter that the setting is passed as, such as "+map" (blank for none).
        /// </summary>
        public string ParamFieldName { get; }

        public WebSettingAttribute(string name, string description, bool hidden, string paramFieldName, params object[] rest)
        {
            this.ParamFieldName = paramFieldName;
        }
    }

    public class ProvisionSettingAttribute : Attribute
    {
        public ProvisionSettingAttribute(params object[] args) { }
    }

    public class RelatedSettingAttribute : Attribute
    {
        public RelatedSettingAttribute(params object[] args) { }
    }

    public class StringSelectionSourceAttribute : Attribute
    {
        public StringSelectionSourceAttribute(params object[] args) { }
    }

    public class InlineActionAttribute : Attribute
    {
        public InlineActionAttribute(params object[] args) { }
    }

    public class StoreEncryptedAttribute : Attribute
    {
        public StoreEncryptedAttribute(params object[] args) { }
    }

    public class InsecureAttribute : Attribute
    {
    }

    public class EnumDisplayNameAttribute : Attribute
    {
        public EnumDisplayNameAttribute(params object[] args) { }
    }

    public class JSONMethodAttribute : Attribute
    {
    }

    public class UserActionAttribute : Attribute
    {
        public UserActionAttribute(params object[] args) { }
    }

    public class AMPDependencyAttribute : Attribute
    {
        public AMPDependencyAttribute(params object[] args) { }
    }

    public abstract class AppModule
    {
        public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);

        public abstract void PostInit();

        public abstract bool HasFrontendContent { get; }

        public abstract IEnumerable<SettingStore> SettingStores { get; }
    }

    public abstract class SettingStore
    {
        public event EventHandler<SettingModifiedEventArgs> SettingModified;

        /// <summary>
        /// Raises SettingModified, as the host does when a user has changed a setting.
        /// </summary>
        public void OnSettingModified(string settingName, object newValue)
        {
            this.SettingModified?.Invoke(this, new SettingModifiedEventArgs { SettingName = settingName, NewValue = newValue });
        }
    }

    public abstract class SettingSectionStore
    {
    }

    public class SettingModifiedEventArgs : EventArgs
    {
        public string SettingName;
        public object NewValue;
    }

    public abstract class WebMethodsBase
    {
    }

    public record ActionResult(bool Status, string Reason = null)
    {
        public static readonly ActionResult Success = new ActionResult(true);

        public static ActionResult FailureReason(string reason) => new ActionResult(false, reason);
    }

    public class EventArgs<T> : EventArgs
    {
        public T Data { get; }

        public EventArgs(T data)
        {
            this.Data = data;
        }
    }

    public enum SupportedOS
    {
        Windows,
        Linux
    }

    public interface IApplicationWrapper
    {
        /// <summary>
        /// Raised with each line of the application's console.
        /// </summary>
        event EventHandler<EventArgs<string>> ConsoleOutput;

        ActionResult Start();

        void Stop();

        ActionResult Update();

        void WriteLine(string command);
    }

    public interface ILogger
    {
        void Warning(string message);
    }

    public interface IConfigSerializer
    {
        T Load<T>(string name, bool createIfMissing) where T : SettingStore, new();

        void Save(SettingStore store);
    }

    public interface IFeatureManager
    {
        object RequestFeature<T>();
    }

    public interface IRunningTasksManager
    {
    }

    public interface IPluginMessagePusher
    {
    }

    public static class SelectionSources
    {
        /// <summary>
        /// This machine's IPv4 addresses, keyed by address.
        /// </summary>
        public static Dictionary<string, string> SpecificIPSelectionSource()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString()).Distinct().ToDictionary(a => a, a => a);
        }
    }

    public class ConsoleLogger : ILogger
    {
        public void Warning(string message)
        {
            Console.WriteLine("[Warning] " + message);
        }
    }

    /// <summary>
    /// Saves a setting store's sections as JSON to one file, and loads them back (the defaults when there is no file).
    /// </summary>
    public class ConfigSerializer : IConfigSerializer
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        private readonly string path;

        public ConfigSerializer(string path)
        {
            this.path = path;
        }

        public T Load<T>(string name, bool createIfMissing) where T : SettingStore, new()
        {
            return File.Exists(this.path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(this.path), Options) : new T();
        }

        public void Save(SettingStore store)
        {
            var sections = store.GetType().GetFields().ToDictionary(f => f.Name, f => f.GetValue(store));
            File.WriteAllText(this.path, JsonSerializer.Serialize(sections, Options));
        }
    }

    public class FeatureManager : IFeatureManager
    {
        private readonly Steamcmdhelper steamcmd = new Steamcmdhelper();

        public object RequestFeature<T>()
        {
            return this.steamcmd is T ? this.steamcmd : null;
        }
    }
}
