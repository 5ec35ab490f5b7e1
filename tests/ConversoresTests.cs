/*
 * Feeds hand-built Equiplano replies to the plugin_equiplano converters and checks the
 * ABRASF-style XML they return. It also checks where GravaXmlPrefeitura writes its files. The
 * assembly attribute turns off parallel runs for every test class in the assembly. As a result,
 * tests that read, write or delete files in the shared working folder, such as xml_prefeitura and
 * lotes, never run at the same time.
 */
using System.IO;
using plugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    // Regras dos conversores sobre respostas da Equiplano e a gravacao do XML da prefeitura
    public class ConversoresTests
    {
        /// <summary>
        /// Same namespace and es prefix that the Equiplano replies use, so the converters find the
        /// elements by namespace.
        /// </summary>
        private const string NS = "xmlns:es=\"http://www.equiplano.com.br/esnfs\"";

        /// <summary>
        /// Builds an error reply with one erro element. Its fixed text "mensagem do servico" is
        /// what the asserts expect to see copied out.
        /// </summary>
        private static string Erro(string psRaiz, string psCodigo)
        {
            return "<es:" + psRaiz + " " + NS + "><listaErros><erro><cdMensagem>" + psCodigo
                + "</cdMensagem><dsMensagem>mensagem do servico</dsMensagem></erro></listaErros></es:" + psRaiz + ">";
        }

        /// <summary>
        /// Per these cases, codes 1105, 8003, 8005 and 1604 map to Situacao 2, and 1001 maps to 3.
        /// In every case the code and the text are still copied into Codigo and Mensagem.
        /// </summary>
        [Theory]
        [InlineData("1105", "2")]
        [InlineData("8003", "2")]
        [InlineData("8005", "2")]
        [InlineData("1604", "2")]
        [InlineData("1001", "3")]
        public void ConsultarLote_erro_da_a_situacao(string psCodigo, string psSituacao)
        {
            string lsResposta = new plugin_equiplano().ConverteConsultarLoteRpsResposta(Erro("esConsultarLoteRpsResposta", psCodigo));

            Assert.Contains("<Situacao>" + psSituacao + "</Situacao>", lsResposta);
            Assert.Contains("<Codigo>" + psCodigo + "</Codigo><Mensagem>mensagem do servico</Mensagem>", lsResposta);
        }

        [Fact]
        public void ConsultarLote_listaNfse_da_situacao_4_e_o_numero()
        {
            string lsResposta = new plugin_equiplano().ConverteConsultarLoteRpsResposta("<es:esConsultarLoteRpsResposta " + NS
                + "><listaNfse><nfse><nrNfse>15</nrNfse><cdAutenticacao>AB12</cdAutenticacao><nrRps>7</nrRps></nfse></listaNfse></es:esConsultarLoteRpsResposta>");

            // A listaNfse reply means the lot was processed, so Situacao is 4. Within it, nrNfse
            // 15 becomes Numero, cdAutenticacao AB12 becomes CodigoVerificacao, and nrRps 7
            // becomes the IdentificacaoRps Numero.
            Assert.Contains("<Situacao>4</Situacao>", lsResposta);
            Assert.Contains("<Numero>15</Numero><CodigoVerificacao>AB12</CodigoVerificacao>", lsResposta);
            Assert.Contains("<IdentificacaoRps><Numero>7</Numero>", lsResposta);
        }

        [Fact]
        public void ConsultarSituacaoLote_devolve_stLote_e_1604_nao_e_situacao_2()
        {
            plugin_equiplano loPlugin = new plugin_equiplano();

            // With stLote present, the situation converter returns only its bare value, here "4".
            // The error 1604 yields Situacao 3 here, although the lot query maps the same code to
            // 2.
            Assert.Equal("4", loPlugin.ConverteConsultarSituacaoLoteResposta("<es:esConsultarSituacaoLoteRpsResposta " + NS
                + "><nrLoteRps>3</nrLoteRps><stLote>4</stLote></es:esConsultarSituacaoLoteRpsResposta>"));
            Assert.Contains("<Situacao>3</Situacao>", loPlugin.ConverteConsultarSituacaoLoteResposta(Erro("esConsultarSituacaoLoteRpsResposta", "1604")));
        }

        [Fact]
        public void ConsultarNfseRps_resposta_em_branco()
        {
            // A null reply is not parsed. It gives a fixed message with code 99.
            Assert.Contains("<Codigo>99</Codigo><Mensagem>Retorno da prefeitura em branco</Mensagem>", new plugin_equiplano().ConverteConsultarNfseRpsResposta(null));
        }

        [Fact]
        public void Cancelar_sucesso_da_DataHora_e_erro_da_a_mensagem()
        {
            plugin_equiplano loPlugin = new plugin_equiplano();

            // dtCancelamento is copied unchanged into DataHora.
            Assert.Contains("<DataHora>2026-12-11T10:00:00</DataHora>", loPlugin.ConverteCancelarNfseResposta("<es:esCancelarNfseResposta " + NS
                + "><sucesso><dtCancelamento>2026-12-11T10:00:00</dtCancelamento></sucesso></es:esCancelarNfseResposta>", "202600000000001"));
            // The comparison is exact: an error reply yields nothing in CancelarNfseResposta
            // except the ListaMensagemRetorno.
            Assert.Equal("<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>1001</Codigo><Mensagem>mensagem do servico</Mensagem></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>",
                loPlugin.ConverteCancelarNfseResposta(Erro("esCancelarNfseResposta", "1001"), "202600000000001"));
        }

        [Fact]
        public void GravaXmlPrefeitura_grava_na_pasta_da_empresa()
        {
            // A blank number and the CNPJ 00000000000000 both make the call return false.
            Assert.False(nfsecomum.GravaXmlPrefeitura.GravaXmlPrefeituraConsulta("11222333000181", " ", "<x/>"));
            Assert.False(nfsecomum.GravaXmlPrefeitura.GravaXmlPrefeituraConsulta("00000000000000", "5", "<x/>"));

            Assert.True(nfsecomum.GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento("11222333000181", "5", "<x/>"));
            Assert.Equal("<x/>", File.ReadAllText("xml_prefeitura/cancelamento/11222333000181_5_canc.xml"));
        }
    }
}
