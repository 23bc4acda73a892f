using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace MSSQLTool
{
    /// <summary>
    /// Reflection over the results control of the active query window. SSMS keeps its results
    /// grids (SQLEditors' grid containers, each with a GridControl and its storage) in non-public
    /// fields, so nothing here is compiled against SSMS: every member is found by name at run time
    /// and a missing one reads as null.
    /// </summary>
    internal static class GridAccess
    {
        private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // One table per grid storage, read again only when the storage holds another number of rows,
        // so the panels that poll the result sets keep getting the same DataTable instance.
        private static readonly ConditionalWeakTable<object, DataTable> tables = new ConditionalWeakTable<object, DataTable>();

        /// <summary>The results control of the active query window (its document view's m_sqlResultsControl), or null.</summary>
        public static object GetSQLResultsControl()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            IVsMonitorSelection selection = Package.GetGlobalService(typeof(SVsShellMonitorSelection)) as IVsMonitorSelection;
            // The document frame stays the query window while a tool window or the results panel has focus.
            if (selection == null ||
                selection.GetCurrentElementValue((uint)VSConstants.VSSELELEMID.SEID_DocumentFrame, out object frame) != VSConstants.S_OK ||
                !(frame is IVsWindowFrame windowFrame) ||
                windowFrame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out object docView) != VSConstants.S_OK)
            {
                return null;
            }

            return GetNonPublicField(docView, "m_sqlResultsControl");
        }

        /// <summary>The grid containers of the results page, one per result set; each holds its grid in m_grid.</summary>
        public static CollectionBase GetGridContainers()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            return GetNonPublicField(GetNonPublicField(GetSQLResultsControl(), "m_gridResultsPage"), "m_gridContainers") as CollectionBase;
        }

        /// <summary>The results grid that holds the keyboard focus, or null when none does.</summary>
        public static object GetFocusGridControl()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            CollectionBase containers = GetGridContainers();
            if (containers == null)
            {
                return null;
            }

            foreach (object container in containers)
            {
                if (GetNonPublicField(container, "m_grid") is System.Windows.Forms.Control grid && grid.ContainsFocus)
                {
                    return grid;
                }
            }

            return null;
        }

        /// <summary>
        /// Each result set of the active query window as a DataTable, in grid order. Columns carry the
        /// result's own name ("columnName"; ColumnName is made unique), its SQL type ("sqlType") and the
        /// grid's column width ("columnWidthInPixels") as extended properties.
        /// </summary>
        public static List<DataTable> GetDataTables()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var result = new List<DataTable>();
            CollectionBase containers = GetGridContainers();
            if (containers == null)
            {
                return result;
            }

            foreach (object container in containers)
            {
                object grid = GetNonPublicField(container, "m_grid");
                object storage = GetProperty(grid, "GridStorage") ?? GetNonPublicField(grid, "m_gridStorage");
                if (!(GetNonPublicField(storage, "m_schemaTable") is DataTable schema))
                {
                    continue;
                }

                long rows = Convert.ToInt64(storage.GetType().GetMethod("NumRows", Type.EmptyTypes).Invoke(storage, null));
                if (!tables.TryGetValue(storage, out DataTable table) || table.Rows.Count != rows)
                {
                    table = ReadTable(grid, storage, schema, rows);
                    tables.Remove(storage);
                    tables.Add(storage, table);
                }

                result.Add(table);
            }

            return result;
        }

        /// <summary>
        /// Copies a grid storage into a DataTable. The storage gives display text (column 0 is the row
        /// number); a column gets its schema type when every non-NULL text converts to it, else it stays text.
        /// </summary>
        private static DataTable ReadTable(object grid, object storage, DataTable schema, long rows)
        {
            MethodInfo cellText = storage.GetType().GetMethod("GetCellDataAsString", new[] { typeof(long), typeof(int) });
            MethodInfo columnWidth = grid.GetType().GetMethod("GetColumnWidth", new[] { typeof(int) });
            var table = new DataTable();
            var values = new object[schema.Rows.Count][];
            for (int ordinal = 0; ordinal < schema.Rows.Count; ordinal++)
            {
                DataRow info = schema.Rows[ordinal];
                string name = Convert.ToString(info["ColumnName"]) ?? string.Empty;
                Type type = (schema.Columns.Contains("DataType") ? info["DataType"] as Type : null) ?? typeof(string);
                var texts = new string[rows];
                for (long row = 0; row < rows; row++)
                {
                    texts[row] = (string)cellText.Invoke(storage, new object[] { row, ordinal + 1 });
                }

                values[ordinal] = new object[rows];
                try
                {
                    for (long row = 0; row < rows; row++)
                    {
                        values[ordinal][row] = ToValue(texts[row], type);
                    }
                }
                catch (Exception)
                {
                    // A text the type cannot take back (a truncated binary, a custom format): the
                    // whole column stays text.
                    type = typeof(string);
                    for (long row = 0; row < rows; row++)
                    {
                        values[ordinal][row] = ToValue(texts[row], type);
                    }
                }

                string unique = name.Length == 0 ? "Column" + (ordinal + 1) : name;
                for (int suffix = 2; table.Columns.Contains(unique); suffix++)
                {
                    unique = (name.Length == 0 ? "Column" : name) + suffix;
                }

                DataColumn column = table.Columns.Add(unique, type);
                column.ExtendedProperties["columnName"] = name;
                if (schema.Columns.Contains("DataTypeName"))
                {
                    column.ExtendedProperties["sqlType"] = Convert.ToString(info["DataTypeName"]);
                }

                try
                {
                    object width = columnWidth?.Invoke(grid, new object[] { ordinal + 1 });
                    if (width != null)
                    {
                        column.ExtendedProperties["columnWidthInPixels"] = width;
                    }
                }
                catch (Exception)
                {
                    // The width is optional; the explorer sizes the column itself.
                }
            }

            table.BeginLoadData();
            var record = new object[values.Length];
            for (long row = 0; row < rows; row++)
            {
                for (int ordinal = 0; ordinal < values.Length; ordinal++)
                {
                    record[ordinal] = values[ordinal][row];
                }

                table.Rows.Add(record);
            }

            table.EndLoadData();
            return table;
        }

        /// <summary>The grid shows NULL for a null cell, 0/1 for bit and 0x... for binary.</summary>
        private static object ToValue(string text, Type type)
        {
            if (text == null || text == "NULL")
            {
                return DBNull.Value;
            }

            if (type == typeof(string))
            {
                return text;
            }

            if (type == typeof(bool))
            {
                return text == "1" || (text != "0" && bool.Parse(text));
            }

            if (type == typeof(byte[]))
            {
                if (!text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || text.Length % 2 != 0)
                {
                    throw new FormatException(text);
                }

                var bytes = new byte[(text.Length - 2) / 2];
                for (int index = 0; index < bytes.Length; index++)
                {
                    bytes[index] = Convert.ToByte(text.Substring(2 + index * 2, 2), 16);
                }

                return bytes;
            }

            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        /// <summary>A field of any visibility, declared on the instance's type or one of its base types; null when absent.</summary>
        public static object GetNonPublicField(object instance, string fieldName)
        {
            for (Type type = instance?.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(fieldName, InstanceMembers | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field.GetValue(instance);
                }
            }

            return null;
        }

        /// <summary>A property of any visibility; null when the instance is null or has no such property.</summary>
        public static object GetProperty(object instance, string propertyName)
        {
            PropertyInfo property = instance?.GetType().GetProperty(propertyName, InstanceMembers);
            return property?.GetValue(instance, null);
        }

        /// <summary>Sets a property of any visibility; nothing happens when the instance has no such property.</summary>
        public static void SetPropertyValue(object instance, string propertyName, object value)
        {
            PropertyInfo property = instance?.GetType().GetProperty(propertyName, InstanceMembers);
            property?.SetValue(instance, value, null);
        }
    }
}
