using System.IO;

// Makes a payload: packs every file under a folder into one file that the setup embeds as
// payload.lzms. Usage: PackPayload.exe FOLDER/ OUTPUT (the folder with a trailing separator).
static class PackPayload
{
    static void Main(string[] args)
    {
        File.WriteAllBytes(args[1], Lzms.Pack(Lzms.Bundle(args[0])));
    }
}
