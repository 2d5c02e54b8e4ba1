// Stand-in for the old data-set reader API (namespace Excel), which no registry serves any more.
// It holds only the members the converter calls and hands the reading on to ExcelDataReader 3.6.0.
using System;
using System.Data;
using System.IO;

namespace Excel
{
    public interface IExcelDataReader : IDisposable
    {
        bool IsFirstRowAsColumnNames { get; set; }
        DataSet AsDataSet();
    }

    public static class ExcelReaderFactory
    {
        public static IExcelDataReader CreateBinaryReader(Stream fileStream)
        {
            return new DataSetReader(ExcelDataReader.ExcelReaderFactory.CreateBinaryReader(ReadAll(fileStream)));
        }

        public static IExcelDataReader CreateOpenXmlReader(Stream fileStream)
        {
            return new DataSetReader(ExcelDataReader.ExcelReaderFactory.CreateOpenXmlReader(ReadAll(fileStream)));
        }

        // Callers close their stream right after creating the reader, so the whole stream is read here.
        private static Stream ReadAll(Stream fileStream)
        {
            MemoryStream memory = new MemoryStream();
            fileStream.CopyTo(memory);
            memory.Position = 0;
            return memory;
        }
    }

    internal class DataSetReader : IExcelDataReader
    {
        private readonly ExcelDataReader.IExcelDataReader reader;

        public DataSetReader(ExcelDataReader.IExcelDataReader reader)
        {
            this.reader = reader;
        }

        public bool IsFirstRowAsColumnNames { get; set; }

        /// <summary>
        /// One DataTable a sheet, named after the sheet. With IsFirstRowAsColumnNames the first row
        /// names the columns; otherwise every row is data.
        /// </summary>
        public DataSet AsDataSet()
        {
            DataSet dataSet = new DataSet();
            reader.Reset();
            do
            {
                DataTable table = new DataTable(reader.Name);
                for (int column = 0; column < reader.FieldCount; column++)
                {
                    table.Columns.Add(new DataColumn("Column" + column, typeof(object)));
                }
                bool header = IsFirstRowAsColumnNames;
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    for (int column = 0; column < values.Length; column++)
                        values[column] = reader.GetValue(column);
                    if (header)
                    {
                        for (int column = 0; column < values.Length; column++)
                        {
                            if (values[column] != null && !table.Columns.Contains(values[column].ToString()))
                                table.Columns[column].ColumnName = values[column].ToString();
                        }
                        header = false;
                        continue;
                    }
                    table.Rows.Add(values);
                }
                dataSet.Tables.Add(table);
            } while (reader.NextResult());
            return dataSet;
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
