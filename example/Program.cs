/*---------------------------------------------------
 * Exemplo: faz a parte do integrador, que carrega o
 * plugin e o chama por IPluginSolucao (o integrador
 * real e do fabricante e nao esta disponivel aqui).
 * Uso: example.exe <operacao> [requisicao.xml url [certificado.pfx [senha]]]
 * ---------------------------------------------------
 */

using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

using nfsecomum;
using nfsetipos;

namespace example
{
    /// <summary>
    /// Runs the single plugin operation named by the first argument and writes the plugin's
    /// response text, or an error text, to the console.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Reads the whole request file into a T with XmlSerializer; the using block closes the
        /// file even when deserialization throws, and the exception then reaches Main's catch, so a
        /// malformed request file is reported through RetornaExcecao.
        /// </summary>
        private static T Le<T>(string psArquivo)
        {
            using (FileStream loArquivo = File.OpenRead(psArquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(loArquivo);
        }

        static void Main(string[] args)
        {
            // This read sits outside the try block, so running with no arguments throws before the
            // catch can turn the failure into a response text.
            string lsOperacao = args[0];
            string lsResposta = "";
            IPluginSolucao loPlugin = new plugins.plugin_equiplano();
            // CreateDirectory does nothing when the folder already exists, so repeated runs are
            // harmless.
            Directory.CreateDirectory("lotes");
            try
            {
                string lsUrl = args.Length > 2 ? args[2] : null;
                // The certificate is loaded only when a fourth argument exists; the password
                // defaults to "" when the fifth is absent, e.g. "ConsultarLoteRps req.xml url
                // cert.pfx" opens cert.pfx with an empty password, and a wrong password throws
                // inside the try.
                X509Certificate2 loCertificado = args.Length > 3 ? new X509Certificate2(args[3], args.Length > 4 ? args[4] : "") : null;
                switch (lsOperacao)
                {
                    case "Versao":
                        loPlugin.Versao(ref lsResposta);
                        break;
                    case "RetornaURLs":
                        string lsHomologacao = "";
                        // Both URL values come back through ref parameters and are printed on two
                        // lines, the first value above the homologacao value.
                        loPlugin.RetornaURLs(ref lsResposta, ref lsHomologacao);
                        lsResposta += "\n" + lsHomologacao;
                        break;
                    case "EnviarLoteRps":
                        // Every request-based operation reads args[1]; if it is missing, the
                        // IndexOutOfRangeException is caught below and printed as an error
                        // response.
                        loPlugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), lsUrl, loCertificado, ref lsResposta);
                        break;
                    case "EnviarLoteRpsSincrono":
                        loPlugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), lsUrl, loCertificado, 3, 5, ref lsResposta);
                        break;
                    case "ConsultarLoteRps":
                        loPlugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), lsUrl, loCertificado, ref lsResposta);
                        break;
                    case "ConsultarNfseRps":
                        loPlugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), lsUrl, loCertificado, ref lsResposta);
                        break;
                    case "ConsultarNfse":
                        loPlugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), lsUrl, loCertificado, ref lsResposta);
                        break;
                    case "CancelarNfse":
                        loPlugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), lsUrl, loCertificado, ref lsResposta);
                        break;
                    default:
                        // An unknown operation name yields a response text instead of an
                        // exception.
                        lsResposta = Rotinas.OperacaoNaoImplementada(lsOperacao);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; the stack trace is not written anywhere
                // here.
                lsResposta = Rotinas.RetornaExcecao(lsOperacao, ex.Message);
            }
            Console.WriteLine(lsResposta);
        }
    }
}
