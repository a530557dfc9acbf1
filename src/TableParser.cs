/*
 * Turns HTML tables into label/value pairs by walking every table's rows and cells in document
 * order, pairing each short cell with the next non-empty cell. On any exception, the message is
 * printed and the rows collected so far are returned.
 */
using HtmlAgilityPack;
using System;
using System.Data;

namespace TELVENOR.Engine
{
    public static class TableParser
    {
        public static DataTable GetTablesValuesFromHTMLDocHorizontal(HtmlDocument doc)
        {
            DataTable Result = new DataTable("horizontal");
            Result.Columns.Add("Field");
            Result.Columns.Add("Value");
            try
            {
                string field = "";
                string valor = "";
                foreach (HtmlNode table in doc.DocumentNode.SelectNodes("//table"))
                {
                    // The label resets for each table, so it never pairs with a cell from the next
                    // table, but within one table it carries across rows.
                    field = "";
                    var rows = table.SelectNodes("tr|thead/tr|tbody/tr|tfoot/tr");
                    if (rows != null)
                    {
                        foreach (HtmlNode row in rows)
                        {
                            if(row.SelectNodes("th|td") != null)
                            {
                                foreach (HtmlNode cell in row.SelectNodes("th|td"))
                                {
                                    valor = cell.InnerText.Trim().Replace('\r', ' ').Replace("&nbsp;", " ").Replace('\n', ' ').Replace("  ", " ").Trim();
                                    if (field != "" && valor != "")
                                    {
                                        // For the cells "Name", "" and "Bob", the empty cell is
                                        // skipped and the row ("Name", "Bob") is added.
                                        Result.Rows.Add(field, valor);
                                        field = "";
                                    }
                                    else
                                    {
                                        // A cell with 25 or more characters and no pending label
                                        // is dropped.
                                        if (field == "" && valor.Length < 25)
                                            field = valor;
                                    }
                                }
                            }
                        }
                    }

                }
            }
            catch(Exception ex) { Console.WriteLine(ex.Message); }

            return Result;
        }
    }
}
