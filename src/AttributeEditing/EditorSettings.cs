using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;

namespace AttributeEditing
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.9.0.0")]
    internal sealed class EditorSettings : ApplicationSettingsBase
    {
        private static EditorSettings defaultInstance;

        public static EditorSettings Default()
        {
            return defaultInstance;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0.000")]
        [DebuggerNonUserCode]
        public string DoubleEditingPrecision
        {
            get
            {
                return (string)this["DoubleEditingPrecision"];
            }

            set
            {
                this["DoubleEditingPrecision"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        [DebuggerNonUserCode]
        public bool Imperial
        {
            get
            {
                return (bool)this["Imperial"];
            }

            set
            {
                this["Imperial"] = value;
            }
        }

        static EditorSettings()
        {
            defaultInstance = (EditorSettings)SettingsBase.Synchronized(new EditorSettings());
        }
    }
}
