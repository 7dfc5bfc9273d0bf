using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;

namespace WELRORA.UtilsManaged
{
    /// <summary>
    /// Pieces of an Excel 2003 XML spreadsheet (SpreadsheetML). A workbook is ExcelHeader,
    /// ExcelStyles, ExcelWorksheetOptions, the caller's worksheets and "&lt;/Workbook&gt;"; the
    /// row helpers each return one &lt;Row&gt; for a worksheet's table.
    /// </summary>
    public static class GenericExcelExport
    {
        public const string ExcelHeader =
            "<?xml version=\"1.0\"?>\n" +
            "<?mso-application progid=\"Excel.Sheet\"?>\n" +
            "<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\"\n" +
            " xmlns:o=\"urn:schemas-microsoft-com:office:office\"\n" +
            " xmlns:x=\"urn:schemas-microsoft-com:office:excel\"\n" +
            " xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\"\n" +
            " xmlns:html=\"http://www.w3.org/TR/REC-html40\">\n";

        /// <summary>
        /// The default style and the bold "Header" style of header rows.
        /// </summary>
        public const string ExcelStyles =
            " <Styles>\n" +
            "  <Style ss:ID=\"Default\" ss:Name=\"Normal\">\n" +
            "   <Alignment ss:Vertical=\"Bottom\"/>\n" +
            "   <Font ss:FontName=\"Arial\"/>\n" +
            "  </Style>\n" +
            "  <Style ss:ID=\"Header\">\n" +
            "   <Font ss:FontName=\"Arial\" ss:Bold=\"1\"/>\n" +
            "  </Style>\n" +
            " </Styles>\n";

        /// <summary>
        /// Workbook options: the first worksheet is the active one and nothing is protected.
        /// </summary>
        public const string ExcelWorksheetOptions =
            " <x:ExcelWorkbook>\n" +
            "  <x:ActiveSheet>0</x:ActiveSheet>\n" +
            "  <x:ProtectStructure>False</x:ProtectStructure>\n" +
            "  <x:ProtectWindows>False</x:ProtectWindows>\n" +
            " </x:ExcelWorkbook>\n";

        /// <summary>
        /// A row of column titles in the Header style.
        /// </summary>
        public static string header(string[] titles)
        {
            return Row(null, titles.Select(t => Cell(t, "Header")));
        }

        /// <summary>
        /// A row with the name and the value as text.
        /// </summary>
        public static string data(string name, object value)
        {
            return Row(null, new[] { Cell(name, null), Cell(value == null ? "" : value.ToString(), null) });
        }

        /// <summary>
        /// A row of numbers.
        /// </summary>
        public static string data(double[] values)
        {
            return Row(null, values.Select(v => Cell(v)));
        }

        /// <summary>
        /// A row with the name and the value as a number, a boolean or text, after its type.
        /// </summary>
        public static string string_data_pair(string name, object value)
        {
            return Row(null, new[] { Cell(name, null), Cell(value) });
        }

        /// <summary>
        /// Like string_data_pair(name, value), placed at the given (1-based) row of the table.
        /// </summary>
        public static string string_data_pair(int rowIndex, string name, object value)
        {
            return Row(rowIndex, new[] { Cell(name, null), Cell(value) });
        }

        static string Row(int? index, IEnumerable<string> cells)
        {
            var sb = new StringBuilder("    <Row");
            if (index.HasValue)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, " ss:Index=\"{0}\"", index.Value);
            }
            sb.Append('>');
            foreach (string cell in cells)
            {
                sb.Append(cell);
            }
            sb.Append("</Row>");
            return sb.ToString();
        }

        static string Cell(string text, string style)
        {
            string styleAttribute = style == null ? "" : " ss:StyleID=\"" + style + "\"";
            return string.Format("<Cell{0}><Data ss:Type=\"String\">{1}</Data></Cell>", styleAttribute, SecurityElement.Escape(text ?? ""));
        }

        static string Cell(object value)
        {
            if (value is bool)
            {
                return string.Format("<Cell><Data ss:Type=\"Boolean\">{0}</Data></Cell>", (bool)value ? 1 : 0);
            }
            if (value is double || value is float || value is decimal || value is int || value is uint || value is long
                || value is ulong || value is short || value is ushort || value is byte || value is sbyte)
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (!double.IsNaN(d) && !double.IsInfinity(d))
                {
                    return string.Format("<Cell><Data ss:Type=\"Number\">{0}</Data></Cell>", d.ToString("R", CultureInfo.InvariantCulture));
                }
            }
            return Cell(value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture), null);
        }
    }
}
