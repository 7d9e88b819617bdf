// Stand-in for the gateway program's library nfsecomum: the plug-in interface, the log and the
// answer for an operation that a plug-in does not implement, with only the members the plug-in uses.
using System;
using System.Security.Cryptography.X509Certificates;
using nfsetipos;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        /// <summary>
        /// Writes to standard error, so an answer printed on standard output stays clean.
        /// </summary>
        public static void WriteLine(string texto)
        {
            Console.Error.WriteLine(texto);
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "Operacao " + operacao + " nao implementada";
        }
    }
}
