/*
 * Fixes this build as the Ultimate edition, which InstallLiteEdition and Install's upgrade rule
 * read.
 */
using SetupLibrary;

namespace Installer {
    class Params {
        internal static readonly EditionHelper.Edition Edition = EditionHelper.Edition.Ultimate;
    }
}
