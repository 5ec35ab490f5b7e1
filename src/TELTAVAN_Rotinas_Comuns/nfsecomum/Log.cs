/*---------------------------------------------------
 * Log do plugin: uma linha datada por passo, no
 * arquivo nfse.log da pasta de trabalho
 * ---------------------------------------------------
 */

using System;
using System.IO;

namespace nfsecomum
{
    public static class Log
    {
        private static readonly object goTrava = new object();

        public static void WriteLine(string psTexto)
        {
            lock (goTrava)
            {
                File.AppendAllText("nfse.log", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + psTexto + "\r\n");
            }
        }
    }
}
