// Stand-in for the invoice host program's library nfsecomum: the plug-in interface, the log and
// the not-implemented answer, with only the members the plug-in uses.
using nfsetipos;
using System;
using System.Security.Cryptography.X509Certificates;

namespace nfsecomum
{
    /// <summary>
    /// What the host calls on a plug-in.
    /// </summary>
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        public static void WriteLine(string linha)
        {
            Console.Error.WriteLine(linha);
        }
    }

    public static class Rotinas
    {
        /// Answer in the shape of the batch answer, with a code other than 00.
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<EnviarLoteRpsResposta>"
           + "<ListaMensagemRetorno>"
               + "<MensagemRetorno>"
               + "<Codigo>99</Codigo>"
               + "<Mensagem>Operação " + operacao + " não implementada</Mensagem>"
               + "</MensagemRetorno>"
           + "</ListaMensagemRetorno>"
           + "</EnviarLoteRpsResposta>";
        }
    }
}
