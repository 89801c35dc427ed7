using Xilium.CefGlue;
using XBook.Lib;

namespace XBook.Browser.Local
{
}
