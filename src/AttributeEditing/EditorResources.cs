using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace AttributeEditing
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [DebuggerNonUserCode]
    internal class EditorResources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                object obj = resourceMan;
                if (obj == null)
                {
                    ResourceManager resourceManager = new ResourceManager("A.b", (typeof(EditorResources)).Assembly);
                    resourceMan = resourceManager;
                    obj = resourceManager;
                }

                return (ResourceManager)obj;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }

            set
            {
                resourceCulture = value;
            }
        }

        internal EditorResources()
        {
        }
    }
}
