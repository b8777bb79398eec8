/// <summary>
/// Plain record pairing a file name with its hash and byte size.
/// </summary>
internal class InventoryFile {
    public string Name, Hash;
    public long Size;
}
