using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ToolControlDatabase.DisplayClasses;
using ToolControlDevice.Hardware.Toolbox.DrawerTraining;
using ToolControlOperations.FoamFiles;
using Xunit;
using static ToolControlDevice.Hardware.Toolbox.DrawerTraining.FoamComparer;

namespace ToolControlDevice.Tests.Hardware
{
    /// <summary>
    /// When a drawer's foam is replaced, the new foam file is parsed into its pockets and
    /// compared with the old one, so pockets that stay keep their training and the rest are
    /// trained anew.
    /// </summary>
    public class FoamRetrainingTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "tcd-foam-" + Guid.NewGuid().ToString("N"));

        public FoamRetrainingTests() => Directory.CreateDirectory(mFolder);

        public void Dispose() => Directory.Delete(mFolder, true);

        private static string Item(int sNumber, string partNumber, int x, int y) =>
            $"ITEM {sNumber} Tool {partNumber} {x} {y} 4 2\nDESC pocket {sNumber}\nROW 0 4\nROW 1 2\nEND\n";

        private ParsedFoamFile Write(string name, params string[] items)
        {
            string path = Path.Combine(mFolder, name);
            File.WriteAllText(path, "FOAMFILE 1\nDRAWER 3\nNAME test\nSIZE 100 50\n" + string.Concat(items));
            return FoamFileParser.ParseFoamFile(path);
        }

        [Fact]
        public void NewFoamIsParsedIntoPocketsAndComparedWithTheOld()
        {
            ParsedFoamFile oldFoam = Write("old.foam", Item(1, "WR-10", 10, 10), Item(2, "WR-12", 20, 10), Item(3, "PL-1", 30, 10));
            ParsedFoamFile newFoam = Write("new.foam", Item(1, "WR-10", 10, 10), Item(2, "WR-12", 20, 10), Item(4, "SD-2", 40, 20));

            Assert.Equal(3, newFoam.HeaderInfo.DrawerNumber);
            Assert.Equal(new[] { "WR-10", "WR-12", "SD-2" }, newFoam.FoamItems.Select(i => i.PartNumber));
            Assert.All(newFoam.FoamItems, i => Assert.Null(i.Condition));

            FoamCompareResults results = CompareFoamItemListsToolTypes(newFoam.FoamItems, oldFoam.FoamItems);
            Assert.Equal(new[] { "SD-2" }, results.AddedItems.Select(i => i.PartNumber));
            Assert.Equal(new[] { "WR-10", "WR-12" }, results.SameItems.Select(i => i.PartNumber));
            Assert.Equal(new[] { "PL-1" }, results.RemovedItems.Select(i => i.PartNumber));

            // A first training, with no valid old foam, gives every new item a new pocket and an
            // empty (not a missing) list of old items left over, which the drawer updater counts.
            var firstTraining = UniqueToolChecker.ToolChangeMatchWithUniques(new List<ToolDisplay>(), CompareFoamItemsGrouped(newFoam.FoamItems, null));
            Assert.Equal(new[] { -1, -1, -1 }, firstTraining.baseMatches.Select(m => m.pocketRecordId));
            Assert.Empty(firstTraining.unmatchedItems);
        }

        [Fact]
        public void DuplicateToolSNumberIsKeptWithItsCondition()
        {
            ParsedFoamFile foam = Write("dup.foam", Item(1, "WR-10", 10, 10), Item(1, "WR-12", 20, 10));

            Assert.Equal(2, foam.FoamItems.Count);
            Assert.NotNull(foam.FoamItems[1].Condition);
        }
    }
}
