using System.IO.Compression;
using System.Security.Cryptography;

internal class InventoryFile {
    public string Name, Hash;
    public long Size;
}
