/// <summary>
/// Customizes SimpleJson for the game and is installed as the global strategy before the first
/// scene loads. Enums are written as their names and UniqueId values as their strings. On reading,
/// strings become enums, Guids or UniqueIds before falling back to base POCO handling.
/// </summary>
public class SimpleJsonGameSerializerStrategy : SimpleJson.PocoJsonSerializerStrategy
{
    public static readonly SimpleJsonGameSerializerStrategy Instance = new SimpleJsonGameSerializerStrategy();

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void OnRuntimeMethodLoad()
    {
        SimpleJson.SimpleJson.CurrentJsonSerializerStrategy = Instance;
    }

    protected override object SerializeEnum(System.Enum p)
    {
        return p.ToString();
    }

    protected override bool TrySerializeKnownTypes(object input, out object output)
    {
        // For a UniqueId, the output is its ToString text and true is returned without consulting
        // the base strategy.
        var valid = input is UniqueId;
        output = valid ? input.ToString() : null;
        return valid || base.TrySerializeKnownTypes(input, out output);
    }

    public override object DeserializeObject(object value, System.Type type, object defaultValue = null)
    {
        var str = value as string;

        if (str != null)
        {
            if (type.IsEnum) return System.Enum.Parse(type, str);
            if (type == typeof(System.Guid)) return new System.Guid(str);
            // A string targeting UniqueId becomes a new UniqueId, and so does a non-empty string
            // targeting a nullable UniqueId.
            if (type == typeof(UniqueId) || (!string.IsNullOrEmpty(str) && (type == typeof(UniqueId) || (SimpleJson.Reflection.ReflectionUtils.IsNullableType(type) && System.Nullable.GetUnderlyingType(type) == typeof(UniqueId)))))
            {
                return new UniqueId(str);
            }
        }

        return base.DeserializeObject(value, type, null);
    }
}
