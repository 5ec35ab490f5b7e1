/*
 * Runs each IPluginSolucao job of plugin_equiplano end to end against an in-process ServicoEnfs on
 * a free loopback port. Requests are read from XML files under data and signed with a test
 * certificate. xUnit builds a new instance of this class for each test and disposes it afterwards.
 * Every test therefore gets its own server with empty memory, so protocol and NFS-e numbers start
 * again at 1. Files the plugin writes, under lotes and xml_prefeitura, outlive the test, so a test
 * deletes the file it checks before running the job.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using EquiplanoWs;
using nfsecomum;
using nfsetipos;
using Xunit;

namespace tests
{
    // Cada job do plugin chamado como o integrador o chama, contra o stand-in do servico da Equiplano
    public class JobsTests : IDisposable
    {
        private readonly ServicoEnfs goServico = new ServicoEnfs();
        private readonly IPluginSolucao goPlugin = new plugins.plugin_equiplano();
        /// <summary>
        /// Its private key signs every request. ServicoEnfs answers an unsigned or badly signed
        /// request with error 9001.
        /// </summary>
        private readonly X509Certificate2 goCertificado = new X509Certificate2("data/certificado_teste.pfx", "1234");
        private readonly string gsUrl;

        public JobsTests()
        {
            // Port 0 lets the system pick a free port. The listener is stopped right after reading
            // the port, so HttpListener can bind that port.
            TcpListener loPorta = new TcpListener(IPAddress.Loopback, 0);
            loPorta.Start();
            // HttpListener only accepts prefixes that end in a slash.
            gsUrl = "http://127.0.0.1:" + ((IPEndPoint)loPorta.LocalEndpoint).Port + "/";
            loPorta.Stop();
            goServico.Inicia(gsUrl);
            // Folder in which the send job's file lotes/11222333000181 is read back by
            // EnviarLoteRps.
            Directory.CreateDirectory("lotes");
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw in the server thread, which then
            // returns, and the port is released.
            goServico.Para();
        }

        private static T Le<T>(string psArquivo)
        {
            using (FileStream loArquivo = File.OpenRead("data/" + psArquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(loArquivo);
        }

        /// <summary>
        /// Matches the local name in any namespace and takes the first hit. When nothing matches,
        /// the indexer gives null, InnerText throws, and the test fails.
        /// </summary>
        private static string Tag(string psResposta, string psTag)
        {
            XmlDocument loXml = new XmlDocument();
            loXml.LoadXml(psResposta);
            return loXml.GetElementsByTagName(psTag, "*")[0].InnerText;
        }

        private string EnviaLote()
        {
            string lsResposta = "";
            goPlugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), gsUrl, goCertificado, ref lsResposta);
            return lsResposta;
        }

        [Fact]
        public void Versao_e_URLs()
        {
            string lsVersao = "", lsProducao = "", lsHomologacao = "";
            goPlugin.Versao(ref lsVersao);
            goPlugin.RetornaURLs(ref lsProducao, ref lsHomologacao);

            Assert.Equal("7", lsVersao);
            Assert.Equal("https://www.esnfs.com.br:8444/enfsws/services/Enfs", lsProducao);
            Assert.Equal("https://www.esnfs.com.br:9444/homologacaows/services/Enfs?wsdl", lsHomologacao);
        }

        [Fact]
        public void EnviarLoteRps()
        {
            string lsResposta = EnviaLote();

            // NumeroLote 1 echoes the nrLote of the data file. Protocolo is 1 because a new
            // server's counter goes from 0 to 1 on its first lot.
            Assert.Equal("1", Tag(lsResposta, "NumeroLote"));
            Assert.Equal("1", Tag(lsResposta, "Protocolo"));
            Assert.NotEqual("", Tag(lsResposta, "DataRecebimento"));
            Assert.Equal("19", File.ReadAllText("lotes/11222333000181").Trim());
        }

        [Fact]
        public void EnviarLoteRps_com_dois_rps_e_ConsultarLoteRps()
        {
            BeltaroEnviarLoteRpsEnvio loEnvio = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
            BeltaroEnviarLoteRpsEnvio loSegundo = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
            // The second RPS gets number 2 both in the RPS and in its ComplementoServicos entry.
            // Without this, the server would reject the lot with 8011, because it refuses an nrRps
            // and nrEmissorRps pair already held for the CNPJ.
            loSegundo.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = "2";
            loSegundo.ComplementoServicos[0].IdentificacaoRps.Numero = "2";
            loEnvio.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = 2;
            // The RPS list and both complement arrays are joined pair by pair, and QuantidadeRps
            // is set to 2 to match.
            loEnvio.EnviarLoteRpsEnvio.LoteRps.ListaRps = new[] { loEnvio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0], loSegundo.EnviarLoteRpsEnvio.LoteRps.ListaRps[0] };
            loEnvio.ComplementoRps = new[] { loEnvio.ComplementoRps[0], loSegundo.ComplementoRps[0] };
            loEnvio.ComplementoServicos = new[] { loEnvio.ComplementoServicos[0], loSegundo.ComplementoServicos[0] };
            string lsResposta = "";
            goPlugin.BeltaroEnviarLoteRps(loEnvio, gsUrl, goCertificado, ref lsResposta);
            goPlugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml"), gsUrl, goCertificado, ref lsResposta);

            XmlDocument loXml = new XmlDocument();
            loXml.LoadXml(lsResposta);
            // The server returns every note stored under the CNPJ and lot, so both RPS come back
            // as CompNfse.
            Assert.Equal(2, loXml.GetElementsByTagName("CompNfse", "*").Count);
        }

        [Fact]
        public void EnviarLoteRpsSincrono_nao_implementado()
        {
            string lsResposta = "";
            // Asks for 3 attempts with an interval of 1. The plugin answers with code E97.
            goPlugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), gsUrl, goCertificado, 3, 1, ref lsResposta);

            Assert.Equal("E97", Tag(lsResposta, "Codigo"));
        }

        [Fact]
        public void ConsultarLoteRps()
        {
            EnviaLote();
            // Deleting the file first means the assert below proves this call wrote it. The name
            // is built from the CNPJ and note number 1.
            File.Delete("xml_prefeitura/consulta/11222333000181_1.xml");
            string lsResposta = "";
            goPlugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml"), gsUrl, goCertificado, ref lsResposta);

            // The server answers the lot query with listaNfse, which gives Situacao 4. Numero is 1
            // because the first note of a CNPJ gets the CNPJ's note count plus one, that is 0 + 1.
            Assert.Equal("4", Tag(lsResposta, "Situacao"));
            Assert.Equal("1", Tag(lsResposta, "Numero"));
            Assert.Contains("<nrNfse>1</nrNfse>", File.ReadAllText("xml_prefeitura/consulta/11222333000181_1.xml"));
        }

        [Fact]
        public void ConsultarNfseRps()
        {
            EnviaLote();
            File.Delete("xml_prefeitura/consulta/11222333000181_1.xml");
            string lsResposta = "";
            goPlugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml"), gsUrl, goCertificado, ref lsResposta);

            Assert.Equal("1", Tag(lsResposta, "Numero"));
            // Comes from cdAutenticacao, which the server builds as the first 16 hex digits of a
            // SHA-1 hash, so it is never empty.
            Assert.NotEqual("", Tag(lsResposta, "CodigoVerificacao"));
            Assert.True(File.Exists("xml_prefeitura/consulta/11222333000181_1.xml"));
        }

        [Fact]
        public void ConsultarNfse()
        {
            EnviaLote();
            File.Delete("xml_prefeitura/consulta/11222333000181_1.xml");
            string lsResposta = "";
            goPlugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>("ConsultarNfse.xml"), gsUrl, goCertificado, ref lsResposta);

            Assert.Equal("1", Tag(lsResposta, "Numero"));
            Assert.True(File.Exists("xml_prefeitura/consulta/11222333000181_1.xml"));
        }

        [Fact]
        public void CancelarNfse()
        {
            EnviaLote();
            File.Delete("xml_prefeitura/cancelamento/11222333000181_1_canc.xml");
            string lsResposta = "";
            goPlugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml"), gsUrl, goCertificado, ref lsResposta);

            Assert.NotEqual("", Tag(lsResposta, "DataHora"));
            // The cancellation file keeps the raw Equiplano reply, so it still holds the sucesso
            // element.
            Assert.Contains("<sucesso>", File.ReadAllText("xml_prefeitura/cancelamento/11222333000181_1_canc.xml"));
        }

        [Fact]
        public void Erros_do_servico()
        {
            EnviaLote();
            // Sending the same lot again hits the server's 8011 duplicate-RPS check, which the
            // plugin reports as E10.
            Assert.Equal("E10", Tag(EnviaLote(), "Codigo"));

            BeltaroConsultarLoteRpsEnvio loConsulta = Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
            // The plugin sends Protocolo as nrLoteRps. With 99, no lot matches, and the server
            // answers 9002 with "Lote 99 nao encontrado".
            loConsulta.ConsultarLoteRpsEnvio.Protocolo = "99";
            string lsResposta = "";
            goPlugin.BeltaroConsultarLoteRps(loConsulta, gsUrl, goCertificado, ref lsResposta);
            // The plugin gives Situacao 3 for that error code and copies the server's text into
            // Mensagem.
            Assert.Equal("3", Tag(lsResposta, "Situacao"));
            Assert.Equal("Lote 99 nao encontrado", Tag(lsResposta, "Mensagem"));

            // The first cancellation sets DtCancelamento. The second then gets error 9005, and
            // only that second reply is left in lsResposta.
            goPlugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml"), gsUrl, goCertificado, ref lsResposta);
            goPlugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml"), gsUrl, goCertificado, ref lsResposta);
            Assert.Equal("NFS-e 1 ja cancelada", Tag(lsResposta, "Mensagem"));
        }
    }
}
