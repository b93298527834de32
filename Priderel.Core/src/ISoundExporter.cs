namespace Priderel.Core;

/// <summary>Writes the sound of an assembled recording alone, as an .m4a; false when it could not.</summary>
public interface ISoundExporter
{
    bool ExportSound(string assembledMp4, string m4aPath);
}
