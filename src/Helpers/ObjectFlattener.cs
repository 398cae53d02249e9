/*
 * Turns an arbitrary object graph into a one-level dictionary whose keys are paths such as
 * "Address.City" or "Items[0].Name" and whose values are leaves. Flatten walks public instance
 * properties and enumerables by reflection and hands System.Text.Json documents and elements to
 * FlattenJsonElement. IsPrimitiveType decides where recursion stops. Each recursive call lowers
 * maxDepth by one, and anything reached at depth zero adds no keys. Results are merged with the
 * indexer, so a later duplicate key overwrites an earlier one.
 */
using System.Reflection;

namespace Mitevex.Core.Auditing.Helpers;

/// <summary>
/// Утилита для расплющивания объектов (flattening)
/// </summary>
public static class ObjectFlattener
{
    /// <summary>
    /// Преобразует объект в плоский словарь пар ключ-значение
    /// </summary>
    /// <param name="obj">Объект для преобразования</param>
    /// <param name="prefix">Префикс для вложенных свойств</param>
    /// <param name="maxDepth">Максимальная глубина рекурсии</param>
    /// <returns>Словарь с плоскими парами ключ-значение</returns>
    public static Dictionary<string, object?> Flatten(object? obj, string prefix = "", int maxDepth = 5)
    {
        var result = new Dictionary<string, object?>();

        // A null root and an exhausted depth both yield an empty dictionary, so a null object
        // reached through recursion adds no keys; null property values are handled separately
        // below.
        if (obj == null || maxDepth <= 0)
            return result;

        var type = obj.GetType();

        // Если это простой тип (string, int, DateTime, etc.), возвращаем как есть
        if (IsPrimitiveType(type))
        {
            // A leaf is stored under the path built so far; called directly on a leaf, the key is
            // just the prefix argument.
            result[prefix] = obj;
            return result;
        }

        // Если это JsonDocument, распаковываем как JSON объект
        if (obj is System.Text.Json.JsonDocument doc)
        {
            // JSON values are walked by their parsed structure with the same depth budget, rather
            // than by reflection over their properties.
            return FlattenJsonElement(doc.RootElement, prefix, maxDepth);
        }

        // Если это JsonElement, распаковываем его
        if (obj is System.Text.Json.JsonElement jsonElement)
        {
            return FlattenJsonElement(jsonElement, prefix, maxDepth);
        }

        // Если это коллекция, обрабатываем элементы
        if (obj is System.Collections.IEnumerable enumerable && obj is not string)
        {
            int index = 0;
            foreach (var item in enumerable)
            {
                // Elements are keyed by position: at the root the first element is "[0]", under
                // prefix "Tags" it is "Tags[0]"; each element is flattened one level deeper.
                var key = string.IsNullOrEmpty(prefix) ? $"[{index}]" : $"{prefix}[{index}]";
                foreach (var nested in Flatten(item, key, maxDepth - 1))
                {
                    result[nested.Key] = nested.Value;
                }
                index++;
            }
            return result;
        }

        // Обрабатываем свойства объекта
        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // A property whose getter throws is skipped by the empty catch and adds no key; this
            // includes an indexer, which GetValue is called on without index arguments.
            try
            {
                var value = prop.GetValue(obj);
                var key = string.IsNullOrEmpty(prefix) ? prop.Name : $"{prefix}.{prop.Name}";

                if (value == null)
                {
                    // Unlike a null root, a null property value is kept as an explicit null entry,
                    // so its key still appears.
                    result[key] = null;
                }
                else if (IsPrimitiveType(value.GetType()))
                {
                    result[key] = value;
                }
                else if (value is System.Collections.IEnumerable subEnumerable && value is not string)
                {
                    // The collection itself costs no depth level here; only non-leaf items recurse
                    // with maxDepth - 1.
                    int subIndex = 0;
                    foreach (var subItem in subEnumerable)
                    {
                        var subKey = $"{key}[{subIndex}]";
                        // A null item is not a leaf, so it goes to Flatten, which returns nothing
                        // for null; with items {a, null, c} the keys skip from Items[0] to
                        // Items[2].
                        if (IsPrimitiveType(subItem?.GetType()))
                        {
                            result[subKey] = subItem;
                        }
                        else
                        {
                            foreach (var subFlat in Flatten(subItem, subKey, maxDepth - 1))
                            {
                                // For an item property Name under "Items[0]", the nested key
                                // "Items[0].Name" is stripped to "Name" and rebuilt as
                                // "Items[0].Name", so ordinary item keys come out unchanged.
                                var cleanKey = subFlat.Key.Replace(subKey + ".", "");
                                result[$"{key}[{subIndex}].{cleanKey}"] = subFlat.Value;
                            }
                        }
                        subIndex++;
                    }
                }
                else
                {
                    // Рекурсивно обрабатываем вложенные объекты
                    foreach (var nested in Flatten(value, key, maxDepth - 1))
                    {
                        // The nested object's keys already carry their path, e.g. "Address.City".
                        result[nested.Key] = nested.Value;
                    }
                }
            }
            catch
            {
                // Игнорируем свойства, которые невозможно прочитать
            }
        }

        return result;
    }

    /// <summary>
    /// Преобразует JsonElement в плоский словарь для корректного хранения JSON-документов
    /// </summary>
    private static Dictionary<string, object?> FlattenJsonElement(System.Text.Json.JsonElement element, string prefix, int maxDepth)
    {
        var result = new Dictionary<string, object?>();

        // Every JSON level, leaf values included, consumes one unit of depth: {"a":{"b":1}} with
        // maxDepth 2 reaches the number at depth 0 and yields no entries.
        if (maxDepth <= 0)
            return result;

        switch (element.ValueKind)
        {
            case System.Text.Json.JsonValueKind.Object:
                // Property names are joined with dots, as with reflected properties, so
                // {"City":"Riga"} under prefix "Address" gives "Address.City".
                foreach (var prop in element.EnumerateObject())
                {
                    var key = string.IsNullOrEmpty(prefix) ? prop.Name : $"{prefix}.{prop.Name}";
                    foreach (var nested in FlattenJsonElement(prop.Value, key, maxDepth - 1))
                    {
                        result[nested.Key] = nested.Value;
                    }
                }
                break;

            case System.Text.Json.JsonValueKind.Array:
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    var key = string.IsNullOrEmpty(prefix) ? $"[{index}]" : $"{prefix}[{index}]";
                    foreach (var nested in FlattenJsonElement(item, key, maxDepth - 1))
                    {
                        result[nested.Key] = nested.Value;
                    }
                    index++;
                }
                break;

            case System.Text.Json.JsonValueKind.String:
                result[prefix] = element.GetString();
                break;

            case System.Text.Json.JsonValueKind.Number:
                // A number is stored as long when it fits exactly, e.g. 42, otherwise as double,
                // e.g. 1.5; only one that fits neither keeps its raw JSON text.
                if (element.TryGetInt64(out var longValue))
                    result[prefix] = longValue;
                else if (element.TryGetDouble(out var doubleValue))
                    result[prefix] = doubleValue;
                else
                    result[prefix] = element.GetRawText();
                break;

            case System.Text.Json.JsonValueKind.True:
                result[prefix] = true;
                break;

            case System.Text.Json.JsonValueKind.False:
                result[prefix] = false;
                break;

            case System.Text.Json.JsonValueKind.Null:
                result[prefix] = null;
                break;

            default:
                result[prefix] = element.GetRawText();
                break;
        }

        return result;
    }

    /// <summary>
    /// Проверяет, является ли тип простым (примитивным или строкой)
    /// </summary>
    private static bool IsPrimitiveType(Type? type)
    {
        if (type == null)
            return false;

        // Leaves are the CLR primitives (bool, char, numeric types), enums, string, decimal, the
        // date and time types, Guid and nullable types; anything else is descended into as an
        // object or collection.
        return type.IsPrimitive
            || type.IsEnum
            || type == typeof(string)
            || type == typeof(decimal)
            || type == typeof(DateTime)
            || type == typeof(DateTimeOffset)
            || type == typeof(TimeSpan)
            || type == typeof(DateOnly)
            || type == typeof(TimeOnly)
            || type == typeof(Guid)
            || Nullable.GetUnderlyingType(type) != null;
    }
}
