/*
 * Loads every SQL map file once, looks statements up by id, and turns each one into a MySqlCommand
 * by walking its XML. Text is copied with tokens replaced, conditional tags are kept or dropped by
 * the parameter's values, and iterate tags repeat once per list item. The parameter can be a
 * Hashtable, a model or a single scalar, and names are read case-insensitively. Get maps rows onto
 * T by column name, or reads the first column for scalar T; Save returns the affected-row count;
 * Insert writes the generated key back into the parameter. Every call opens and disposes its own
 * connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MySql.Data.MySqlClient;

namespace GARVEDOR.Frame
{
    /// <summary>
    /// Runs named SQL statements from the SQL map files (bin/Sql/*.xml) on MariaDB.
    /// #name# binds a value as a parameter, $name$ splices the caller's text as it is;
    /// isNotNull/isNull/isPresent/isNotPresent/isNotEmpty/isEmpty/isEqual/isNotEqual/isGreaterThan
    /// keep their body by the parameter's value; iterate repeats its body over a list (#list[].member#);
    /// an insert's key attribute names the member that gets the generated key.
    /// </summary>
    public class Dao
    {
        /// <summary>
        /// Filled once on first use and never reloaded, so map files changed afterwards are not
        /// seen until the process restarts.
        /// </summary>
        static Dictionary<string, XElement> statements;
        static readonly object sync = new object();
        /// <summary>
        /// Group 1 captures a #name# token and group 2 a $name$ token. Names may contain letters,
        /// digits, underscores, dots and [].
        /// </summary>
        static readonly Regex Token = new Regex(@"#([\w.\[\]]+)#|\$([\w.\[\]]+)\$");

        public string ConnectionString { get; set; }

        public Dao() : this(ConfigurationManager.ConnectionStrings["db"]?.ConnectionString) { }

        public Dao(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public static string MapFolder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "Sql");

        /// <summary>
        /// The first call under the lock reads every *.xml in MapFolder and indexes each child
        /// element that has an id. A repeated id in any file throws, and so does an unknown id.
        /// </summary>
        static XElement Statement(string id)
        {
            lock (sync)
            {
                if (statements == null)
                {
                    var all = new Dictionary<string, XElement>();
                    foreach (var file in Directory.GetFiles(MapFolder, "*.xml"))
                    {
                        foreach (var e in XDocument.Load(file).Root.Elements().Where(x => x.Attribute("id") != null))
                        {
                            var sid = (string)e.Attribute("id");
                            if (all.ContainsKey(sid)) throw new InvalidOperationException("SQL statement " + sid + " is written twice");
                            all[sid] = e;
                        }
                    }
                    // The dictionary is assigned only after every file has loaded, so a failed
                    // load leaves statements null and the next call tries again.
                    statements = all;
                }
            }
            XElement st;
            if (!statements.TryGetValue(id, out st))
            {
                throw new KeyNotFoundException("No SQL statement " + id);
            }
            return st;
        }

        public List<T> Get<T>(string statementId, object param)
        {
            using (var con = Open())
            using (var cmd = Build(con, statementId, param))
            using (var rd = cmd.ExecuteReader())
            {
                var list = new List<T>();
                // For scalar T each row yields the first column only, e.g. Get<int> for a count
                // query gives a one-item list.
                var scalar = IsScalar(typeof(T));
                while (rd.Read())
                {
                    if (scalar)
                    {
                        list.Add((T)ConvertTo(rd.IsDBNull(0) ? null : rd.GetValue(0), typeof(T)));
                        continue;
                    }
                    var row = Activator.CreateInstance<T>();
                    for (int i = 0; i < rd.FieldCount; i++)
                    {
                        // Columns are matched to public writable properties by name, ignoring
                        // case; columns with no matching property are skipped, and unmatched
                        // properties keep their defaults.
                        var p = typeof(T).GetProperty(rd.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        if (p != null && p.CanWrite)
                        {
                            p.SetValue(row, ConvertTo(rd.IsDBNull(i) ? null : rd.GetValue(i), p.PropertyType));
                        }
                    }
                    list.Add(row);
                }
                return list;
            }
        }

        /// <summary>
        /// Forwards to the one-type Get, so TP only fixes the parameter's static type.
        /// </summary>
        public List<TR> Get<TP, TR>(string statementId, TP param)
        {
            return Get<TR>(statementId, param);
        }

        /// <summary>Runs the statement's commands as one transaction (or in the ambient TransactionScope): all or nothing.</summary>
        public int Save<T>(string statementId, T param)
        {
            // A local transaction is started only when no ambient System.Transactions transaction
            // exists; otherwise tx is null and the command joins the ambient one.
            using (var con = Open())
            using (var tx = System.Transactions.Transaction.Current == null ? con.BeginTransaction() : null)
            using (var cmd = Build(con, statementId, param))
            {
                cmd.Transaction = tx;
                var n = cmd.ExecuteNonQuery();
                // Commit runs only after ExecuteNonQuery succeeds.
                tx?.Commit();
                return n;
            }
        }

        /// <summary>Runs the insert and returns the generated key, also written to the statement's key member.</summary>
        public object Insert<T>(string statementId, T param)
        {
            using (var con = Open())
            using (var cmd = Build(con, statementId, param))
            {
                cmd.ExecuteNonQuery();
                // The key attribute names the parameter member that receives the generated id.
                // Without it, or when the id is 0, only the return value carries the key.
                var key = (string)Statement(statementId).Attribute("key");
                long id = cmd.LastInsertedId;
                if (key != null && id > 0)
                {
                    SetValue(param, key, id);
                }
                return id;
            }
        }

        protected MySqlConnection Open()
        {
            var con = new MySqlConnection(ConnectionString);
            con.Open();
            return con;
        }

        MySqlCommand Build(MySqlConnection con, string statementId, object param)
        {
            var cmd = con.CreateCommand();
            var sql = new StringBuilder();
            // Parameters are added to cmd while the text is built, so the names in the text and
            // the parameter list stay in step.
            Append(Statement(statementId), param, null, sql, cmd);
            cmd.CommandText = sql.ToString();
            // The expanded text is logged with @_p placeholders in place of bound values.
            GARVEDOR.Base.Logger.Query(statementId + ": " + cmd.CommandText);
            return cmd;
        }

        void Append(XElement parent, object param, object item, StringBuilder sql, MySqlCommand cmd)
        {
            foreach (var node in parent.Nodes())
            {
                if (node is XText)
                {
                    var text = ((XText)node).Value;
                    sql.Append(Token.Replace(text, m =>
                    {
                        if (m.Groups[1].Success)
                        {
                            // Names come from the running parameter count (@_p0, @_p1, ...), so
                            // they stay unique across nested and iterated parts of one command.
                            var name = "@_p" + cmd.Parameters.Count;
                            cmd.Parameters.AddWithValue(name, DbValue(Value(param, item, m.Groups[1].Value)));
                            return name;
                        }
                        // A $name$ token is replaced by the value's text itself, with no parameter
                        // added.
                        return Convert.ToString(Value(param, item, m.Groups[2].Value));
                    }));
                    continue;
                }
                var e = node as XElement;
                if (e == null) continue;
                var prop = (string)e.Attribute("property");
                var cmp = (string)e.Attribute("compareValue");
                // A tag without a property attribute is tested against null.
                object v = prop == null ? null : Value(param, item, prop);
                bool keep;
                switch (e.Name.LocalName)
                {
                    case "isNotNull": keep = v != null; break;
                    case "isNull": keep = v == null; break;
                    // isPresent and isNotPresent check only whether the name exists as a
                    // dictionary key or public property, not its value.
                    case "isPresent": keep = Has(param, prop); break;
                    case "isNotPresent": keep = !Has(param, prop); break;
                    case "isNotEmpty": keep = !string.IsNullOrEmpty(Convert.ToString(v)); break;
                    case "isEmpty": keep = string.IsNullOrEmpty(Convert.ToString(v)); break;
                    case "isEqual": keep = v != null && Convert.ToString(v) == cmp; break;
                    case "isNotEqual": keep = v == null || Convert.ToString(v) != cmp; break;
                    // isGreaterThan compares as decimal and throws when the value or compareValue
                    // cannot be converted.
                    case "isGreaterThan": keep = v != null && Convert.ToDecimal(v) > Convert.ToDecimal(cmp); break;
                    case "iterate":
                        // A value that is not an IEnumerable, or is null, counts as an empty list,
                        // and an empty list adds nothing, not even prepend or open.
                        var items = (v as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
                        if (items.Count == 0) continue;
                        sql.Append((string)e.Attribute("prepend")).Append(' ').Append((string)e.Attribute("open"));
                        for (int i = 0; i < items.Count; i++)
                        {
                            if (i > 0) sql.Append((string)e.Attribute("conjunction"));
                            // Each item becomes the current item, so #list[].member# inside the
                            // body reads from it.
                            Append(e, param, items[i], sql, cmd);
                        }
                        sql.Append((string)e.Attribute("close"));
                        continue;
                    default: throw new InvalidOperationException("Unknown SQL map tag " + e.Name);
                }
                if (keep)
                {
                    // A kept tag adds its prepend text between spaces, then its body evaluated
                    // with the same item.
                    sql.Append(' ').Append((string)e.Attribute("prepend")).Append(' ');
                    Append(e, param, item, sql, cmd);
                }
            }
        }

        static bool IsScalar(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime);
        }

        /// <summary>A name's value: "x[].y" is member y of the current iterate item, "x[]" the item itself.</summary>
        static object Value(object param, object item, string name)
        {
            var at = name.IndexOf("[]", StringComparison.Ordinal);
            if (at >= 0)
            {
                // Everything before [] is ignored; "x[]" returns the item and "x[].y" returns
                // member y of the item.
                var rest = name.Substring(at + 2).TrimStart('.');
                return rest.Length == 0 ? item : Member(item, rest);
            }
            // A null or scalar parameter is returned for every name, so a single value binds to
            // each token in the statement.
            if (param == null || IsScalar(param.GetType()))
            {
                return param;
            }
            return Member(param, name);
        }

        static object Member(object o, string path)
        {
            foreach (var part in path.Split('.'))
            {
                if (o == null) return null;
                var h = o as IDictionary;
                if (h != null)
                {
                    // Dictionary keys are looked up exactly, while properties and fields below
                    // match ignoring case.
                    o = h.Contains(part) ? h[part] : null;
                    continue;
                }
                var p = o.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p != null)
                {
                    o = p.GetValue(o);
                    continue;
                }
                var f = o.GetType().GetField(part, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                // A part matching neither a property nor a field yields null, which ends the walk
                // with null.
                o = f?.GetValue(o);
            }
            return o;
        }

        static bool Has(object param, string name)
        {
            var h = param as IDictionary;
            if (h != null) return h.Contains(name);
            return param != null && param.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) != null;
        }

        static void SetValue(object param, string name, long id)
        {
            var h = param as IDictionary;
            if (h != null)
            {
                // A Hashtable parameter gets the key stored as a long under the key name.
                h[name] = id;
                return;
            }
            var p = param?.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            p?.SetValue(param, ConvertTo(id, p.PropertyType));
        }

        static object DbValue(object v)
        {
            // null is sent as DBNull and enums as their int value.
            if (v == null) return DBNull.Value;
            if (v.GetType().IsEnum) return Convert.ToInt32(v);
            return v;
        }

        static object ConvertTo(object v, Type t)
        {
            var u = Nullable.GetUnderlyingType(t);
            if (v == null || v is DBNull)
            {
                // A missing value becomes null for nullable or reference types and the default for
                // value types, e.g. 0 for int.
                return (u != null || !t.IsValueType) ? null : Activator.CreateInstance(t);
            }
            u = u ?? t;
            if (u.IsInstanceOfType(v)) return v;
            if (v is MySql.Data.Types.MySqlDateTime)
            {
                var md = (MySql.Data.Types.MySqlDateTime)v;
                // An invalid MySQL date such as an all-zero one becomes DateTime.MinValue instead
                // of throwing.
                v = md.IsValidDateTime ? md.GetDateTime() : DateTime.MinValue;
                if (u == typeof(DateTime)) return v;
            }
            if (u == typeof(string))
            {
                // Dates read into string members are formatted as yyyy-MM-dd HH:mm:ss.
                return v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(v);
            }
            if (u.IsEnum) return Enum.ToObject(u, Convert.ToInt32(v));
            // A string is true for "1" or "true" in any case; any other text is false.
            if (u == typeof(bool) && v is string) return (string)v == "1" || ((string)v).Equals("true", StringComparison.OrdinalIgnoreCase);
            if (v is byte[] && u == typeof(string)) return Encoding.UTF8.GetString((byte[])v);
            return Convert.ChangeType(v, u);
        }
    }
}
