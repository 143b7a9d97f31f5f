/*
 * Gives lazy, cached access to a ResourceManager over this assembly, whose base name is read from
 * LocalStrings.ResourceBaseName(), together with a culture value kept in a static field for
 * callers.
 */
namespace CrashReporter
{
    [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class LocalizedText
    {
        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        internal LocalizedText()
        {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager Resources
        {
            get
            {
                // Built on the first read and reused afterwards; the check takes no lock, so
                // concurrent first reads may each build a manager and the last assignment is kept.
                if (object.ReferenceEquals(LocalizedText.resourceMan, null))
                {
                    System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager(
                        StringTable.LocalStrings.ResourceBaseName(), typeof(LocalizedText).Assembly);
                    LocalizedText.resourceMan = resourceManager;
                }

                return LocalizedText.resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                // Null until a caller assigns it.
                return LocalizedText.resourceCulture;
            }

            set
            {
                LocalizedText.resourceCulture = value;
            }
        }
    }
}
