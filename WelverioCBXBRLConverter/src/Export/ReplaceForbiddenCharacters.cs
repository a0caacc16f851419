/*
 * Defines a delegate taking a file name and a substitution string and returning a string.
 */
namespace Welverio.CB.XBRL_Converter.Export
{
    public delegate string ReplaceForbiddenCharacters(string fileName, string substitution);
}
