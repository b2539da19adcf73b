namespace ToolControlOperations.FoamFiles
{
    /// <summary>The header of a foam file: which drawer it is for, its name and the size of the foam in foam points.</summary>
    public class FoamFileInfo
    {
        public int DrawerNumber { get; }
        public string Name { get; }
        public int Width { get; }
        public int Height { get; }

        //---------------------------------------------------------------------------------------------
        internal FoamFileInfo(int drawerNumber, string name, int width, int height)
        {
            DrawerNumber = drawerNumber;
            Name = name;
            Width = width;
            Height = height;
        }
    }
}
