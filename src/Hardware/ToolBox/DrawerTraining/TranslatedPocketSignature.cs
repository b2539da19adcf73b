/*
 * Pairs a translated legacy pocket signature with its status; the importer uses only the ones
 * marked Valid.
 */
using MigrationLegacy.LegacyClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    public class TranslatedPocketSignature
    {
        public PocketSignature Signature;
        public SignatureStatusStates Status;
    }
}
