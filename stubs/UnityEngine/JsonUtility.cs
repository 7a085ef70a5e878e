// Stand-in for the engine's JsonUtility: public and [SerializeField] fields of serializable types to and from JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            var sb = new StringBuilder();
            // No ISerializationCallbackReceiver.OnBeforeSerialize call is made before writing in
            // this stub, unlike Unity's ToJson, which calls it on receivers.
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            object target = typeof(ScriptableObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type)
                ? throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'")
                : Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            object parsed = new Parser(json).ParseValue();
            if (!(parsed is Dictionary<string, object> d))
            {
                throw new ArgumentException("JSON parse error: the root must be an object");
            }
            // OnAfterDeserialize is never called after the fields are filled in this stub, while
            // Unity's JsonUtility calls it on ISerializationCallbackReceiver targets.
            Fill(objectToOverwrite, d);
        }

        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            var list = new List<FieldInfo>();
            for (Type k = t; k != null && k != typeof(object) && k != typeof(Object) && k != typeof(Component) && k != typeof(Behaviour) && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject); k = k.BaseType)
            {
                // Field types are not checked for the Serializable attribute here, so this stub
                // writes and reads nested plain classes that Unity's JsonUtility would skip.
                list.InsertRange(0, k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)));
            }
            return list;
        }

        private static void Fill(object target, Dictionary<string, object> d)
        {
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                if (d.TryGetValue(f.Name, out object v))
                {
                    f.SetValue(target, Convert(v, f.FieldType, f.GetValue(target)));
                }
            }
        }

        private static object Convert(object v, Type t, object existing)
        {
            if (t == typeof(string))
            {
                return v as string ?? v?.ToString();
            }
            if (t == typeof(bool))
            {
                return v is bool b ? b : v is double dd && dd != 0;
            }
            if (t.IsEnum)
            {
                return v is string s ? Enum.Parse(t, s) : Enum.ToObject(t, System.Convert.ToInt64(v ?? 0.0));
            }
            if (t.IsPrimitive || t == typeof(decimal))
            {
                return System.Convert.ChangeType(v is bool bb ? (bb ? 1.0 : 0.0) : v ?? 0.0, t, CultureInfo.InvariantCulture);
            }
            if (t.IsArray)
            {
                var items = (v as List<object>) ?? new List<object>();
                Type et = t.GetElementType();
                Array a = Array.CreateInstance(et, items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    a.SetValue(Convert(items[i], et, null), i);
                }
                return a;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var items = (v as List<object>) ?? new List<object>();
                Type et = t.GetGenericArguments()[0];
                var l = (IList)Activator.CreateInstance(t);
                foreach (object i in items)
                {
                    l.Add(Convert(i, et, null));
                }
                return l;
            }
            if (typeof(Object).IsAssignableFrom(t))
            {
                return existing;
            }
            object target = existing ?? Activator.CreateInstance(t, true);
            if (v is Dictionary<string, object> d)
            {
                Fill(target, d);
            }
            return target;
        }

        private static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                object v = f.GetValue(obj);
                if (v is Object || v is Delegate || typeof(Object).IsAssignableFrom(f.FieldType))
                {
                    if (typeof(Object).IsAssignableFrom(f.FieldType))
                    {
                        v = new Dictionary<string, object> { { "instanceID", v is Object o && o ? o.GetInstanceID() : 0 } };
                    }
                    else
                    {
                        continue;
                    }
                }
                if (!first)
                {
                    sb.Append(',');
                }
                first = false;
                NewLine(sb, pretty, depth + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, v, f.FieldType, pretty, depth + 1);
            }
            if (!first)
            {
                NewLine(sb, pretty, depth);
            }
            sb.Append('}');
        }

        private static void NewLine(StringBuilder sb, bool pretty, int depth)
        {
            if (pretty)
            {
                sb.Append('\n').Append(' ', depth * 4);
            }
        }

        private static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            switch (v)
            {
                case null:
                    if (t == typeof(string))
                    {
                        sb.Append("\"\"");
                    }
                    else if (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        sb.Append("[]");
                    }
                    else
                    {
                        WriteObject(sb, Activator.CreateInstance(t, true), pretty, depth);
                    }
                    return;
                case string s:
                    WriteString(sb, s);
                    return;
                case bool b:
                    sb.Append(b ? "true" : "false");
                    return;
                case Enum e:
                    sb.Append(System.Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture));
                    return;
                case float f:
                    sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
                    return;
                case double d:
                    sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                    return;
                case Dictionary<string, object> dict:
                    sb.Append("{\"instanceID\":").Append(dict["instanceID"]).Append('}');
                    return;
                case IList list:
                    sb.Append('[');
                    Type et = t.IsArray ? t.GetElementType() : t.IsGenericType ? t.GetGenericArguments()[0] : typeof(object);
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(',');
                        }
                        WriteValue(sb, list[i], et, pretty, depth);
                    }
                    sb.Append(']');
                    return;
            }
            if (v.GetType().IsPrimitive || v is decimal)
            {
                sb.Append(System.Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
            }
            WriteObject(sb, v, pretty, depth);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }

        private sealed class Parser
        {
            private readonly string m_S;
            private int m_I;

            public Parser(string s)
            {
                m_S = s;
            }

            private void Skip()
            {
                while (m_I < m_S.Length && char.IsWhiteSpace(m_S[m_I]))
                {
                    m_I++;
                }
            }

            private Exception Error(string what) => new ArgumentException($"JSON parse error at {m_I}: {what}");

            public object ParseValue()
            {
                Skip();
                if (m_I >= m_S.Length)
                {
                    throw Error("unexpected end");
                }
                char c = m_S[m_I];
                if (c == '{')
                {
                    m_I++;
                    var d = new Dictionary<string, object>();
                    Skip();
                    if (m_S[m_I] == '}')
                    {
                        m_I++;
                        return d;
                    }
                    while (true)
                    {
                        Skip();
                        string key = ParseString();
                        Skip();
                        if (m_S[m_I++] != ':')
                        {
                            throw Error("':' expected");
                        }
                        d[key] = ParseValue();
                        Skip();
                        char n = m_S[m_I++];
                        if (n == '}')
                        {
                            return d;
                        }
                        if (n != ',')
                        {
                            throw Error("',' or '}' expected");
                        }
                    }
                }
                if (c == '[')
                {
                    m_I++;
                    var l = new List<object>();
                    Skip();
                    if (m_S[m_I] == ']')
                    {
                        m_I++;
                        return l;
                    }
                    while (true)
                    {
                        l.Add(ParseValue());
                        Skip();
                        char n = m_S[m_I++];
                        if (n == ']')
                        {
                            return l;
                        }
                        if (n != ',')
                        {
                            throw Error("',' or ']' expected");
                        }
                    }
                }
                if (c == '"')
                {
                    return ParseString();
                }
                if (m_S.Length - m_I >= 4 && string.CompareOrdinal(m_S, m_I, "true", 0, 4) == 0)
                {
                    m_I += 4;
                    return true;
                }
                if (m_S.Length - m_I >= 5 && string.CompareOrdinal(m_S, m_I, "false", 0, 5) == 0)
                {
                    m_I += 5;
                    return false;
                }
                if (m_S.Length - m_I >= 4 && string.CompareOrdinal(m_S, m_I, "null", 0, 4) == 0)
                {
                    m_I += 4;
                    return null;
                }
                int start = m_I;
                while (m_I < m_S.Length && "+-0123456789.eE".IndexOf(m_S[m_I]) >= 0)
                {
                    m_I++;
                }
                if (start == m_I)
                {
                    throw Error("unexpected character '" + c + "'");
                }
                return double.Parse(m_S.Substring(start, m_I - start), CultureInfo.InvariantCulture);
            }

            private string ParseString()
            {
                if (m_S[m_I] != '"')
                {
                    throw Error("string expected");
                }
                m_I++;
                var sb = new StringBuilder();
                while (m_I < m_S.Length)
                {
                    char c = m_S[m_I++];
                    if (c == '"')
                    {
                        return sb.ToString();
                    }
                    if (c != '\\')
                    {
                        sb.Append(c);
                        continue;
                    }
                    char e = m_S[m_I++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            sb.Append((char)int.Parse(m_S.Substring(m_I, 4), NumberStyles.HexNumber));
                            m_I += 4;
                            break;
                        default: sb.Append(e); break;
                    }
                }
                throw Error("unterminated string");
            }
        }
    }
}
