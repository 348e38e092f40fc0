// Stand-in for Crystal Reports (a report renderer, not rebuilt here): a report document that keeps
// its formulas and bound data and "exports" them as plain text (not a real PDF or Excel file).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using CrystalDecisions.Shared;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument : IDisposable
    {
        private DataSet FoData;
        private DataTable FoTable;

        public DataDefinition DataDefinition { get; private set; } = new DataDefinition();
        public Subreports Subreports { get; } = new Subreports();
        public DataSourceConnections DataSourceConnections { get; } = new DataSourceConnections();

        // A blank placeholder file is enough; a missing one fails as the renderer does.
        public void Load(string LsPath)
        {
            if (!File.Exists(LsPath))
                throw new Exception("Load report failed. File not found: " + LsPath);
            // Load leaves no formula fields, so FormulaFields holds only the names looked up
            // afterwards, whereas Crystal Reports lists the formulas the loaded report defines.
            DataDefinition = new DataDefinition();
            FoData = null;
            FoTable = null;
        }

        public void SetDataSource(DataSet LdsData) { FoData = LdsData; FoTable = null; }
        public void SetDataSource(DataTable LdtData) { FoTable = LdtData; FoData = null; }

        // Writes the formula texts that were set, then each bound table (name, columns, rows; tab separated).
        public void ExportToDisk(ExportFormatType LeFormat, string LsPath)
        {
            StringBuilder LsbOut = new StringBuilder();
            LsbOut.AppendLine("Report export (" + LeFormat + ")");
            foreach (FormulaFieldDefinition LoFormula in DataDefinition.FormulaFields)
                if (LoFormula.Text != null)
                    LsbOut.AppendLine(LoFormula.Name + " = " + LoFormula.Text.TrimEnd());
            List<DataTable> LlstTables = new List<DataTable>();
            if (FoData != null) foreach (DataTable LdtTable in FoData.Tables) LlstTables.Add(LdtTable);
            if (FoTable != null) LlstTables.Add(FoTable);
            foreach (DataTable LdtTable in LlstTables)
            {
                LsbOut.AppendLine("[" + LdtTable.TableName + "]");
                List<string> LlstCols = new List<string>();
                foreach (DataColumn LdcCol in LdtTable.Columns) LlstCols.Add(LdcCol.ColumnName);
                LsbOut.AppendLine(string.Join("\t", LlstCols));
                foreach (DataRow LdrRow in LdtTable.Rows)
                    LsbOut.AppendLine(string.Join("\t", LdrRow.ItemArray));
            }
            File.WriteAllText(LsPath, LsbOut.ToString());
        }

        public void Dispose() { FoData = null; FoTable = null; }
    }

    public class DataDefinition
    {
        public FormulaFieldDefinitions FormulaFields { get; } = new FormulaFieldDefinitions();
    }

    public class FormulaFieldDefinitions : IEnumerable
    {
        private readonly List<FormulaFieldDefinition> FlstFields = new List<FormulaFieldDefinition>();

        public int Count { get { return FlstFields.Count; } }
        public FormulaFieldDefinition this[int LiIndex] { get { return FlstFields[LiIndex]; } }

        // A name that is not there yet is created and kept.
        public FormulaFieldDefinition this[string LsName]
        {
            get
            {
                FormulaFieldDefinition LoField = FlstFields.Find(x => x.Name == LsName);
                if (LoField == null)
                {
                    LoField = new FormulaFieldDefinition(LsName);
                    FlstFields.Add(LoField);
                }
                return LoField;
            }
        }

        public IEnumerator GetEnumerator() { return FlstFields.GetEnumerator(); }
    }

    public class FormulaFieldDefinition
    {
        public FormulaFieldDefinition(string LsName) { Name = LsName; }
        public string Name { get; }
        public string FormulaName { get { return "{@" + Name + "}"; } }
        public string Text { get; set; }
        public FieldValueType ValueType { get; set; }
    }

    public class Subreports
    {
        /// <summary>
        /// Nothing ever fills this list, so Count is 0 for every report, whereas Crystal Reports
        /// lists the loaded report's subreports.
        /// </summary>
        private readonly List<ReportDocument> FlstReports = new List<ReportDocument>();
        public int Count { get { return FlstReports.Count; } }
        public ReportDocument this[int LiIndex] { get { return FlstReports[LiIndex]; } }
    }

    public class DataSourceConnections
    {
        /// <summary>
        /// There is one fixed connection whatever the report, and setting its IntegratedSecurity
        /// has no effect here; in Crystal Reports the list follows the report's data sources.
        /// </summary>
        private readonly ConnectionInfo[] FaConnections = { new ConnectionInfo() };
        public ConnectionInfo this[int LiIndex] { get { return FaConnections[LiIndex]; } }
    }

    public class ConnectionInfo
    {
        public bool IntegratedSecurity { get; set; }
    }
}
