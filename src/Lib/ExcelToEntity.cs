using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using ExcelDataReader;

namespace GARVEDOR.Base.Lib
{
	/// <summary>
	/// Reads the first sheet of an uploaded Excel file (.xls or .xlsx, ExcelDataReader 3.6) into
	/// objects of T, one per data row.
	/// <para>startRow and startCol are 1-based, as a user counts them in Excel: startRow is the first
	/// data row (2 = one header row above the data, 3 = two rows above it), startCol the first column
	/// read (1 = column A).</para>
	/// <para>Which cell fills which property:</para>
	/// <list type="number">
	/// <item>When the row just above startRow (the header row) holds property names of T
	/// (case-insensitive, e.g. "userid2"), every column whose header names a property fills that
	/// property; other columns are ignored.</item>
	/// <item>Otherwise the columns are taken in order from startCol: properties named col1, col2, ...
	/// take column startCol + N - 1; any other type takes its public settable simple properties in
	/// declaration order (string, numbers, bool, DateTime and their nullables; lists and objects are
	/// skipped).</item>
	/// </list>
	/// <para>A cell is converted to the property type: strings get the cell text (numbers without
	/// ".0", dates as yyyy-MM-dd or yyyy-MM-dd HH:mm:ss, a blank or missing cell or column as ""); numbers,
	/// bools and dates are parsed, and a cell that does not convert leaves the type's default (null
	/// for nullables). Rows whose read cells are all blank are skipped.</para>
	/// </summary>
	public class ExcelToEntity
	{
		private readonly byte[] content;
		private readonly ExcelType type;

		public ExcelToEntity(HttpPostedFileBase file)
		{
			if (file == null)
			{
				throw new ArgumentNullException("file");
			}
			type = ".xls".Equals(Path.GetExtension(file.FileName ?? ""), StringComparison.OrdinalIgnoreCase) ? ExcelType.xls : ExcelType.xlsx;
			using (MemoryStream ms = new MemoryStream())
			{
				Stream input = file.InputStream;
				if (input.CanSeek)
				{
					input.Position = 0;
				}
				input.CopyTo(ms);
				content = ms.ToArray();
			}
		}

		public IEnumerable<T> Read<T>(int startRow, int startCol) where T : new()
		{
			startRow = Math.Max(startRow, 1);
			startCol = Math.Max(startCol, 1);
			List<T> list = new List<T>();

			using (MemoryStream ms = new MemoryStream(content, false))
			using (IExcelDataReader reader = type == ExcelType.xls ? ExcelReaderFactory.CreateBinaryReader(ms) : ExcelReaderFactory.CreateReader(ms))
			{
				List<PropertyInfo> props = SimpleProperties(typeof(T));
				object[] header = null;
				Dictionary<int, PropertyInfo> map = null;
				List<PropertyInfo> unread = null;
				int row = 0;

				while (reader.Read())
				{
					row++;
					if (row < startRow)
					{
						if (row == startRow - 1)
						{
							header = Cells(reader);
						}
						continue;
					}
					if (map == null)
					{
						map = MapColumns(props, header, startCol);
						unread = props.Where(w => w.PropertyType == typeof(string) && !map.ContainsValue(w)).ToList();
					}
					object[] cells = Cells(reader);
					bool blank = true;
					foreach (int c in map.Keys)
					{
						if (!IsBlank(c < cells.Length ? cells[c] : null))
						{
							blank = false;
							break;
						}
					}
					if (blank)
					{
						continue;
					}
					T t = new T();
					foreach (PropertyInfo p in unread)
					{
						p.SetValue(t, "", null);
					}
					foreach (KeyValuePair<int, PropertyInfo> m in map)
					{
						m.Value.SetValue(t, ConvertCell(m.Key < cells.Length ? cells[m.Key] : null, m.Value.PropertyType), null);
					}
					list.Add(t);
				}
			}
			return list;
		}

		private static object[] Cells(IExcelDataReader reader)
		{
			object[] cells = new object[reader.FieldCount];
			for (int i = 0; i < cells.Length; i++)
			{
				cells[i] = reader.GetValue(i);
			}
			return cells;
		}

		/// <summary>Column index (0-based) → property.</summary>
		private static Dictionary<int, PropertyInfo> MapColumns(List<PropertyInfo> props, object[] header, int startCol)
		{
			Dictionary<int, PropertyInfo> map = new Dictionary<int, PropertyInfo>();
			if (header != null)
			{
				for (int c = startCol - 1; c < header.Length; c++)
				{
					string h = IsBlank(header[c]) ? null : Convert.ToString(header[c], CultureInfo.InvariantCulture).Trim();
					PropertyInfo p = h == null ? null : props.FirstOrDefault(w => string.Equals(w.Name, h, StringComparison.OrdinalIgnoreCase));
					if (p != null && !map.ContainsValue(p))
					{
						map[c] = p;
					}
				}
				if (map.Count > 0)
				{
					return map;
				}
			}
			Regex colN = new Regex(@"^col(\d+)$", RegexOptions.IgnoreCase);
			if (props.Count > 0 && props.All(w => colN.IsMatch(w.Name)))
			{
				foreach (PropertyInfo p in props)
				{
					int n;
					if (int.TryParse(colN.Match(p.Name).Groups[1].Value, out n) && n > 0)
					{
						map[startCol - 1 + n - 1] = p;
					}
				}
				return map;
			}
			for (int i = 0; i < props.Count; i++)
			{
				map[startCol - 1 + i] = props[i];
			}
			return map;
		}

		private static List<PropertyInfo> SimpleProperties(Type t)
		{
			return t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
				.Where(p => p.CanWrite && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType))
				.OrderBy(p => p.MetadataToken)
				.ToList();
		}

		private static bool IsSimple(Type t)
		{
			Type u = Nullable.GetUnderlyingType(t) ?? t;
			return u == typeof(string) || u.IsPrimitive || u == typeof(decimal) || u == typeof(DateTime);
		}

		private static bool IsBlank(object v)
		{
			return v == null || v is DBNull || (v is string && ((string)v).Trim() == "");
		}

		private static object ConvertCell(object v, Type t)
		{
			Type u = Nullable.GetUnderlyingType(t) ?? t;
			object dv = t.IsValueType && Nullable.GetUnderlyingType(t) == null ? Activator.CreateInstance(t) : null;

			if (u == typeof(string))
			{
				return CellText(v);
			}
			if (IsBlank(v))
			{
				return dv;
			}
			try
			{
				if (u == typeof(DateTime))
				{
					if (v is DateTime)
					{
						return v;
					}
					if (v is double)
					{
						return DateTime.FromOADate((double)v);
					}
					DateTime d;
					return DateTime.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? (object)d : dv;
				}
				if (u == typeof(bool))
				{
					if (v is bool)
					{
						return v;
					}
					if (v is double)
					{
						return (double)v != 0;
					}
					string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
					bool b;
					if (bool.TryParse(s, out b))
					{
						return b;
					}
					return s == "1" || s.Equals("Y", StringComparison.OrdinalIgnoreCase) ? true : s == "0" || s.Equals("N", StringComparison.OrdinalIgnoreCase) ? (object)false : dv;
				}
				if (u == typeof(char))
				{
					string s = CellText(v);
					return s.Length > 0 ? (object)s[0] : dv;
				}
				// numbers
				decimal n;
				if (v is double)
				{
					n = (decimal)(double)v;
				}
				else if (v is bool)
				{
					n = (bool)v ? 1 : 0;
				}
				else if (v is DateTime)
				{
					return dv;
				}
				else if (!decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture).Trim().Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
				{
					return dv;
				}
				if (u == typeof(double))
				{
					return v is double ? v : (object)(double)n;
				}
				if (u == typeof(float))
				{
					return v is double ? (float)(double)v : (object)(float)n;
				}
				if (u == typeof(decimal))
				{
					return n;
				}
				if (n != decimal.Truncate(n))
				{
					return dv;
				}
				return Convert.ChangeType(n, u, CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				// out of range for the type
				return dv;
			}
		}

		private static string CellText(object v)
		{
			if (v == null || v is DBNull)
			{
				return "";
			}
			if (v is double)
			{
				double d = (double)v;
				if (d == Math.Floor(d) && Math.Abs(d) < 1e15)
				{
					return ((long)d).ToString(CultureInfo.InvariantCulture);
				}
				return d.ToString("R", CultureInfo.InvariantCulture);
			}
			if (v is DateTime)
			{
				DateTime dt = (DateTime)v;
				return dt.TimeOfDay == TimeSpan.Zero ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			}
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}
	}
}
