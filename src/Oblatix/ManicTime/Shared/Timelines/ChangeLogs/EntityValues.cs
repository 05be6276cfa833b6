namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// The field values of a timeline entity, by field name.
/// </summary>
public class EntityValues : Dictionary<string, object>
{
    public static EntityValues CreateNonNullValues(IEnumerable<KeyValuePair<string, object>> values)
    {
        var entityValues = new EntityValues();
        foreach (var pair in values.Where(pair => pair.Value != null))
        {
            entityValues[pair.Key] = pair.Value;
        }
        return entityValues;
    }
}
