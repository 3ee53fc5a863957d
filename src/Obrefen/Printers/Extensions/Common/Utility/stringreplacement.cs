/*
 * Holds one immutable pair: the text to find and the text to put in its place, set once by the
 * constructor and exposed read-only.
 */
namespace Obrefen.Printers.Extensions.Common.Utility
{
    public sealed class StringReplacement 
    {
        string _sValueToReplace;
        public string ValueToReplace { get { return _sValueToReplace; } }

        string _sValueToReplaceItWith;
        public string ValueToReplaceItWith { get { return _sValueToReplaceItWith; } }

        public StringReplacement(string sValueToReplace, string sValueToReplaceItWith) 
        {
            _sValueToReplace = sValueToReplace;
            _sValueToReplaceItWith = sValueToReplaceItWith;
        }
    }
}
