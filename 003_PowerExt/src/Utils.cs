/*
 * The QQ extension swaps single quotes for double quotes in a string when the server type is
 * MySQL, and returns the text unchanged for other server types.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using MSSQLDrvDotNet;

namespace PowerExt
{
    public static class Utils
    {
      public static string QQ(this string inner,ServerTypes type)
      {
        if(type==ServerTypes.MySQL)
           return inner.Replace('\'','\"');
        else
           return inner;
      }

    }
}
