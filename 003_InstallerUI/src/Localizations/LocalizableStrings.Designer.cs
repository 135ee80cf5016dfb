namespace InstallerUI.Localizations {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class LocalizableStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal LocalizableStrings() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("InstallerUI.Localizations.LocalizableStrings", typeof(LocalizableStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to This installer does not fit this computer's processor. &lt;Hyperlink&gt;Download the ARM64 installer&lt;/Hyperlink&gt;..
        /// </summary>
        public static string InvalidArchDescription {
            get {
                return ResourceManager.GetString("InvalidArchDescription", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to By installing, you accept the &lt;Hyperlink&gt;license agreement&lt;/Hyperlink&gt;..
        /// </summary>
        public static string LicenseLink {
            get {
                return ResourceManager.GetString("LicenseLink", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Read the &lt;Hyperlink&gt;privacy policy&lt;/Hyperlink&gt;..
        /// </summary>
        public static string PrivacyPolicyLink {
            get {
                return ResourceManager.GetString("PrivacyPolicyLink", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Need help? Visit &lt;Hyperlink&gt;support&lt;/Hyperlink&gt;..
        /// </summary>
        public static string SupportLink {
            get {
                return ResourceManager.GetString("SupportLink", resourceCulture);
            }
        }
    }
}
