/*
 * Builds fixed response XML strings in the ABRASF nfse namespace that carry error codes E97, E98
 * or E99. Callers can return a well-formed error reply in the same shape as a real web service
 * answer. The root element is named after the operation plus "Resposta".
 */
using System;

namespace nfsecomum
{
    public class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            // Only ConsultarLoteRps gets a Situacao of 2 ahead of the message list; any other
            // operation, for example "CancelarNfse", gets <CancelarNfseResposta> holding only the
            // list.
            if (operacao.Equals("ConsultarLoteRps"))
            {
                return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E97</Codigo><Mensagem>Método não implementado</Mensagem>" +
                    "<Correcao>Somente utilizar esse método quando for implementado</Correcao></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
            }
            else
            {
                return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<ListaMensagemRetorno><MensagemRetorno><Codigo>E97</Codigo><Mensagem>Método não implementado</Mensagem>" +
                    "<Correcao>Somente utilizar esse método quando for implementado</Correcao></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
            }
        }

        public static string RetornaExcecao(string operacao, string excecao)
        {
            // The exception text goes inside CDATA, so characters such as < or & in the message do
            // not break the XML.
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" +
                "<Codigo>E98</Codigo><Mensagem><![CDATA[" + excecao + "]]></Mensagem><Correcao>Verificar erro</Correcao></MensagemRetorno>" +
                "</ListaMensagemRetorno></" + operacao + "Resposta>";
        }

        public static string LoteNaoProcessado()
        {
            // The root is always EnviarLoteRpsResposta, whatever operation was called, and E99
            // tells the client to query the lot again later.
            return "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                   "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>O lote ainda não foi processado</Mensagem>" +
                   "<Correcao>Consulte o lote novamente mais tarde</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
        }
        
    }
}
