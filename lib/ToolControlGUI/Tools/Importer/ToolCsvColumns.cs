namespace ToolControlGUI.Tools.Importer
{
    /// <summary>The columns of the tool files the exporter writes and the importer reads, in order.</summary>
    internal static class ToolCsvColumns
    {
        public const string Header = "ToolID,ParentToolID,MasterToolID,PartNumber,Description,IssueBehavior,SerialNumber,CustomerID,User01,User02,Quantity,LocationGenericID,Condition";

        public const int ToolId = 0;
        public const int ParentToolId = 1;
        public const int MasterToolId = 2;
        public const int PartNumber = 3;
        public const int Description = 4;
        public const int IssueBehavior = 5;
        public const int SerialNumber = 6;
        public const int CustomerId = 7;
        public const int User01 = 8;
        public const int User02 = 9;
        public const int Quantity = 10;
        public const int LocationGenericId = 11;
        public const int Condition = 12;
        public const int Count = 13;
    }
}
