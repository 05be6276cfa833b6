/// <summary>
/// Supplies a name read from the shared string table at a fixed index.
/// </summary>
internal class DefaultNameProvider
{
    public string GetName() => StringTable.Get(35095);
}
