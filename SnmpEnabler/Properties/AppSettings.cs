/*
 * Holds user-scoped application settings on top of ApplicationSettingsBase. They cover window
 * position, display and logging switches, connection and SNMP community values, PsExec use,
 * allowed hosts and a few saved UI strings. Each property reads and writes the base class indexer
 * under a string key and casts the stored object to its declared type. The base class registers
 * each setting under its property's name, so the key string in every accessor has to match that
 * name. Callers reach all values through the shared Default instance.
 */
namespace SnmpEnabler.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed partial class AppSettings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// One instance is created when the type initializes and is wrapped by
        /// ApplicationSettingsBase.Synchronized, so threads that read or write through Default go
        /// through a synchronized wrapper.
        /// </summary>
        private static AppSettings defaultInstance = ((AppSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new AppSettings())));
        
        /// <summary>
        /// Always returns the same wrapped instance, so a value set through one caller's reference
        /// is seen by every other caller.
        /// </summary>
        public static AppSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Each setting is user-scoped, so every Windows user keeps a separate value. Until a user
        /// value is saved, this one reads true. The (bool) cast works because the base class
        /// converts the default text "True" into the declared bool type.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool EncryptPasswords {
            get {
                return ((bool)(this["EncryptPasswords"]));
            }
            set {
                this["EncryptPasswords"] = value;
            }
        }
        
        /// <summary>
        /// WindowX and WindowY both default to 200, so with no saved values the stored position is
        /// (200, 200).
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("200")]
        public int WindowX {
            get {
                return ((int)(this["WindowX"]));
            }
            set {
                this["WindowX"] = value;
            }
        }
        
        /// <summary>
        /// The setter stores any int without range checks, so off-screen values are kept as given.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("200")]
        public int WindowY {
            get {
                return ((int)(this["WindowY"]));
            }
            set {
                this["WindowY"] = value;
            }
        }
        
        /// <summary>
        /// Defaults to false, so the stored WindowX and WindowY are held but this flag starts off.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool RestoreWindowLoc {
            get {
                return ((bool)(this["RestoreWindowLoc"]));
            }
            set {
                this["RestoreWindowLoc"] = value;
            }
        }
        
        /// <summary>
        /// Defaults to false, as does ShowDebugWindowOnError below.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool SoftwareGraphicsOverride {
            get {
                return ((bool)(this["SoftwareGraphicsOverride"]));
            }
            set {
                this["SoftwareGraphicsOverride"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowDebugWindowOnError {
            get {
                return ((bool)(this["ShowDebugWindowOnError"]));
            }
            set {
                this["ShowDebugWindowOnError"] = value;
            }
        }
        
        /// <summary>
        /// Defaults to true, like Caching and HideScriptErrors, so all three start enabled for a
        /// new user.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowWizard {
            get {
                return ((bool)(this["ShowWizard"]));
            }
            set {
                this["ShowWizard"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Caching {
            get {
                return ((bool)(this["Caching"]));
            }
            set {
                this["Caching"] = value;
            }
        }
        
        /// <summary>
        /// Defaults to the empty string rather than null, so reads before any save return "" and
        /// string methods can be called on the result.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TabDates {
            get {
                return ((string)(this["TabDates"]));
            }
            set {
                this["TabDates"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool HideScriptErrors {
            get {
                return ((bool)(this["HideScriptErrors"]));
            }
            set {
                this["HideScriptErrors"] = value;
            }
        }
        
        /// <summary>
        /// A plain int that defaults to 2. Nothing here checks its range, so any integer a caller
        /// writes is kept and returned as is.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int LoggingLevel {
            get {
                return ((int)(this["LoggingLevel"]));
            }
            set {
                this["LoggingLevel"] = value;
            }
        }
        
        /// <summary>
        /// Defaults to 2000. Like LoggingLevel, any int is stored without validation.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2000")]
        public int ConnectionTimeOut {
            get {
                return ((int)(this["ConnectionTimeOut"]));
            }
            set {
                this["ConnectionTimeOut"] = value;
            }
        }
        
        /// <summary>
        /// Defaults to empty, so callers get "" until a value is saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ROCommunity {
            get {
                return ((string)(this["ROCommunity"]));
            }
            set {
                this["ROCommunity"] = value;
            }
        }
        
        /// <summary>
        /// A single string. Any splitting into several entries is left to the code that reads it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string OsInstallationPathes {
            get {
                return ((string)(this["OsInstallationPathes"]));
            }
            set {
                this["OsInstallationPathes"] = value;
            }
        }
        
        /// <summary>
        /// UsePsExec defaults to false and PsExecPath, below, to an empty string, so both start
        /// unset for a new user.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UsePsExec {
            get {
                return ((bool)(this["UsePsExec"]));
            }
            set {
                this["UsePsExec"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PsExecPath {
            get {
                return ((string)(this["PsExecPath"]));
            }
            set {
                this["PsExecPath"] = value;
            }
        }
        
        /// <summary>
        /// A single string with an empty default. How several devices are packed into it is decided
        /// by its callers.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastUsedDevices {
            get {
                return ((string)(this["LastUsedDevices"]));
            }
            set {
                this["LastUsedDevices"] = value;
            }
        }
        
        /// <summary>
        /// Defaults to true, while AllowedHosts below starts empty. A fresh profile therefore has
        /// the any-host flag on and no host list.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AllowSNMPFromAnyHost {
            get {
                return ((bool)(this["AllowSNMPFromAnyHost"]));
            }
            set {
                this["AllowSNMPFromAnyHost"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AllowedHosts {
            get {
                return ((string)(this["AllowedHosts"]));
            }
            set {
                this["AllowedHosts"] = value;
            }
        }
        
        /// <summary>
        /// Defaults to false, so each new user profile starts with this flag cleared.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PsExecEulaAccepted {
            get {
                return ((bool)(this["PsExecEulaAccepted"]));
            }
            set {
                this["PsExecEulaAccepted"] = value;
            }
        }
    }
}
