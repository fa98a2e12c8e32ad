// Stand-in for Unity's UnityEngine.JsonUtility (System.Text.Json underneath): public and [SerializeField] fields of
// [Serializable] classes and structs, arrays, List<T>, enums (numbers or names) and Unity's structs. A field typed as
// an engine object takes a Resources path (string) or, for a ScriptableObject, an inline JSON object; a struct or
// class with a (string) constructor (an id) may be given as that string. A data asset's JSON (a file or an inline object)
// may name its concrete class with "$type", as a Unity asset file records its script: that class is made when it is
// assignable to the field's or asked type.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using UnityEngine.Serialization;

namespace UnityEngine
{
  /// <summary>
  /// Reads JSON by walking the serialized fields of the target type and converting each property by
  /// its field type, recursing into nested objects and lists down to ten levels. Writes by the same
  /// field walk through a Utf8JsonWriter. The public entry points parse once, then hand the root
  /// element to the field walk.
  /// </summary>
  public static class JsonUtility
  {
    private const int MaxDepth = 10;

    public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }

    public static object FromJson(string json, Type type)
    {
      if (string.IsNullOrEmpty(json)) return null;
      if (typeof(Component).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
      // Unity's FromJson rejects a ScriptableObject type with the ArgumentException above, as it
      // does a Component; this stub instead creates one through ScriptableObject.CreateInstance
      // and fills it.
      object target = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type) : Activator.CreateInstance(type, true);
      using (JsonDocument doc = Parse(json))
        return ReadObject(doc.RootElement, target, type, 0);
    }

    public static void FromJsonOverwrite(string json, object objectToOverwrite)
    {
      if (string.IsNullOrEmpty(json)) return;
      if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
      using (JsonDocument doc = Parse(json))
        ReadObject(doc.RootElement, objectToOverwrite, objectToOverwrite.GetType(), 0);
    }

    private static JsonDocument Parse(string json)
    {
      try
      {
        return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
      }
      catch (JsonException e)
      {
        throw new ArgumentException("JSON parse error: " + e.Message, e);
      }
    }

    private static object ReadObject(JsonElement e, object target, Type type, int depth)
    {
      if (e.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
      foreach (FieldInfo f in SerializedFields.Of(type))
      {
        if (!TryGetProperty(e, f, out JsonElement value)) continue;
        object current = f.GetValue(target);
        f.SetValue(target, ReadValue(value, f.FieldType, current, depth + 1));
      }
      return target;
    }

    private static bool TryGetProperty(JsonElement e, FieldInfo f, out JsonElement value)
    {
      if (e.TryGetProperty(f.Name, out value)) return true;
      foreach (FormerlySerializedAsAttribute old in f.GetCustomAttributes(typeof(FormerlySerializedAsAttribute), false))
        if (e.TryGetProperty(old.oldName, out value)) return true;
      return false;
    }

    private static object ReadValue(JsonElement e, Type type, object current, int depth)
    {
      if (type == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ValueKind == JsonValueKind.Null ? "" : e.GetRawText();
      if (type == typeof(bool)) return e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0);
      if (type.IsEnum) return ReadEnum(e, type);
      if (type.IsPrimitive || type == typeof(decimal)) return ReadNumber(e, type);
      if (typeof(Object).IsAssignableFrom(type)) return ReadObjectReference(e, type, depth);
      if (e.ValueKind == JsonValueKind.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
      Type element = SerializedFields.ElementType(type);
      if (element != null)
      {
        if (e.ValueKind != JsonValueKind.Array) return current;
        IList list = type.IsArray ? (IList)Array.CreateInstance(element, e.GetArrayLength()) : (IList)Activator.CreateInstance(type);
        int i = 0;
        foreach (JsonElement item in e.EnumerateArray())
        {
          object v = ReadValue(item, element, null, depth + 1);
          if (type.IsArray) list[i++] = v; else list.Add(v);
        }
        return list;
      }
      if (type == typeof(Rect) && e.ValueKind == JsonValueKind.Object)
        return new Rect(Num(e, "x"), Num(e, "y"), Num(e, "width"), Num(e, "height"));
      if (type == typeof(LayerMask))
        return (LayerMask)(e.ValueKind == JsonValueKind.Number ? e.GetInt32() : e.TryGetProperty("m_Bits", out JsonElement bits) ? bits.GetInt32() : 0);
      if (e.ValueKind == JsonValueKind.String && type.GetConstructor(new[] { typeof(string) }) != null)
        return Activator.CreateInstance(type, e.GetString());
      if (e.ValueKind != JsonValueKind.Object || depth > MaxDepth) return current;
      object target = current ?? NewInstance(type);
      return ReadObject(e, target, type, depth);
    }

    private static float Num(JsonElement e, string name)
    {
      return e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0f;
    }

    private static object ReadNumber(JsonElement e, Type type)
    {
      if (e.ValueKind == JsonValueKind.String)
      {
        string s = e.GetString();
        if (type == typeof(char)) return s.Length > 0 ? s[0] : '\0';
        return Convert.ChangeType(double.Parse(s, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
      }
      if (e.ValueKind != JsonValueKind.Number) return Activator.CreateInstance(type);
      if (type == typeof(float)) return e.GetSingle();
      if (type == typeof(double)) return e.GetDouble();
      if (type == typeof(decimal)) return e.GetDecimal();
      if (type == typeof(long)) return e.TryGetInt64(out long l) ? l : (long)e.GetDouble();
      if (type == typeof(ulong)) return e.TryGetUInt64(out ulong ul) ? ul : (ulong)e.GetDouble();
      if (type == typeof(char)) return (char)e.GetInt32();
      return Convert.ChangeType(e.TryGetInt64(out long n) ? n : (long)e.GetDouble(), type, CultureInfo.InvariantCulture);
    }

    private static object ReadEnum(JsonElement e, Type type)
    {
      // Unity writes and reads an enum only as its integer; accepting a name (exact case first,
      // then ignoring case) and throwing on an unknown name are the stub's own.
      if (e.ValueKind == JsonValueKind.Number) return Enum.ToObject(type, e.GetInt64());
      if (e.ValueKind == JsonValueKind.String)
      {
        string s = e.GetString();
        if (Enum.TryParse(type, s, false, out object v) || Enum.TryParse(type, s, true, out v)) return v;
        throw new ArgumentException("'" + s + "' is not a value of " + type.Name);
      }
      return Enum.ToObject(type, 0);
    }

    private static object ReadObjectReference(JsonElement e, Type type, int depth)
    {
      // Unity reads an engine reference back only from the instanceID object that ToJson writes
      // below; treating a string as a Resources path passed to Resources.Load is the stub's own.
      if (e.ValueKind == JsonValueKind.String) return Resources.Load(e.GetString(), type);
      if (e.ValueKind == JsonValueKind.Object && typeof(ScriptableObject).IsAssignableFrom(type))
      {
        type = ConcreteType(e, type);
        if (type.IsAbstract) return null;
        ScriptableObject inline = ScriptableObject.CreateInstance(type);
        ReadObject(e, inline, type, depth);
        return inline;
      }
      return null;
    }

    /// <summary>The class a data asset's JSON names with "$type" (a full or plain class name), else the asked type;
    /// a named class that is unknown or not assignable to the asked type is an error.</summary>
    internal static Type ConcreteType(JsonElement e, Type requested)
    {
      if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("$type", out JsonElement name)) return requested;
      string typeName = name.GetString();
      Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
      foreach (Assembly assembly in assemblies)
      {
        Type type = assembly.GetType(typeName);
        if (type != null && requested.IsAssignableFrom(type)) return type;
      }
      foreach (Assembly assembly in assemblies)
        foreach (Type type in assembly.GetTypes())
          if (type.Name == typeName && requested.IsAssignableFrom(type)) return type;
      throw new ArgumentException("\"$type\": \"" + typeName + "\" is no class of type " + requested.Name);
    }

    internal static Type ConcreteType(string json, Type requested)
    {
      using (JsonDocument doc = Parse(json))
        return ConcreteType(doc.RootElement, requested);
    }

    // ----- writing -----

    public static string ToJson(object obj) { return ToJson(obj, false); }

    public static string ToJson(object obj, bool prettyPrint)
    {
      if (obj == null) return "";
      var stream = new MemoryStream();
      using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        WriteObject(w, obj, obj.GetType(), 0);
      return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
    {
      w.WriteStartObject();
      foreach (FieldInfo f in SerializedFields.Of(type))
      {
        w.WritePropertyName(f.Name);
        WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
      }
      w.WriteEndObject();
    }

    private static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth)
    {
      if (type == typeof(string)) { w.WriteStringValue((string)value ?? ""); return; }
      if (type == typeof(bool)) { w.WriteBooleanValue((bool)value); return; }
      if (type.IsEnum) { w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
      if (type == typeof(float)) { w.WriteNumberValue((float)value); return; }
      if (type == typeof(double)) { w.WriteNumberValue((double)value); return; }
      if (type == typeof(char)) { w.WriteNumberValue((char)value); return; }
      if (type == typeof(ulong)) { w.WriteNumberValue((ulong)value); return; }
      if (type.IsPrimitive || type == typeof(decimal)) { w.WriteNumberValue(Convert.ToDecimal(value, CultureInfo.InvariantCulture)); return; }
      if (typeof(Object).IsAssignableFrom(type))
      {
        w.WriteStartObject();
        w.WriteNumber("instanceID", value is Object o && o ? o.GetInstanceID() : 0);
        w.WriteEndObject();
        return;
      }
      Type element = SerializedFields.ElementType(type);
      if (element != null)
      {
        w.WriteStartArray();
        if (value != null) foreach (object item in (IList)value) WriteValue(w, item, element, depth + 1);
        w.WriteEndArray();
        return;
      }
      if (type == typeof(Rect))
      {
        var r = (Rect)value;
        w.WriteStartObject();
        w.WriteNumber("x", r.x); w.WriteNumber("y", r.y); w.WriteNumber("width", r.width); w.WriteNumber("height", r.height);
        w.WriteEndObject();
        return;
      }
      if (type == typeof(LayerMask)) { w.WriteNumberValue(((LayerMask)value).value); return; }
      if (depth > MaxDepth) { w.WriteStartObject(); w.WriteEndObject(); return; }
      if (value == null)
      {
        try { value = Activator.CreateInstance(type, true); }
        catch (MissingMethodException) { w.WriteNullValue(); return; }
      }
      WriteObject(w, value, type, depth);
    }

    /// <summary>A new object for a serialized class; one without a parameterless constructor is made
    /// without running a constructor, as Unity's serializer does.</summary>
    private static object NewInstance(Type type)
    {
      if (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
        return Activator.CreateInstance(type, true);
      return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
    }
  }
}
