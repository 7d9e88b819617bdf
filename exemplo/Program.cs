// A short example that does the gateway program's part: it creates the plug-in as an
// IPluginSolucao, reads the request from an XML file into the matching Beltaro*Envio type, calls
// the operation named on the command line and prints the answer on standard output.
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace exemplo
{
    class Program
    {
        static int Main(string[] args)
        {
            // One argument serves RetornaURLs, which needs no URL or file, and three give the
            // operation, the service URL and the request file. Any other count prints the usage
            // and exits with 1.
            if (args.Length != 1 && args.Length != 3)
            {
                Console.Error.WriteLine("uso: exemplo RetornaURLs | exemplo <operacao> <url> <requisicao.xml>");
                return 1;
            }
            // The plug-in is used only through the interface, as the gateway holds it.
            IPluginSolucao plugin = new plugins.plugin_sigiss_veldavan();
            string resposta = "";
            switch (args[0])
            {
                case "RetornaURLs":
                    string producao = "", homologacao = "";
                    plugin.RetornaURLs(ref producao, ref homologacao);
                    resposta = producao + Environment.NewLine + homologacao;
                    break;
                case "BeltaroEnviarLoteRps":
                    // args[1] is the service URL and args[2] the request file; null passes no
                    // client certificate.
                    plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[2]), args[1], null, ref resposta);
                    break;
                case "BeltaroEnviarLoteRpsSincrono":
                    // 3 and 1000 fill the parameters named tentativas and intervalo, the same
                    // values the tests pass.
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[2]), args[1], null, 3, 1000, ref resposta);
                    break;
                case "BeltaroConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[2]), args[1], null, ref resposta);
                    break;
                case "BeltaroConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[2]), args[1], null, ref resposta);
                    break;
                case "BeltaroConsultarNfse":
                    plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[2]), args[1], null, ref resposta);
                    break;
                case "BeltaroCancelarNfse":
                    plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[2]), args[1], null, ref resposta);
                    break;
                default:
                    Console.Error.WriteLine("operacao desconhecida: " + args[0]);
                    return 1;
            }
            // Exit code 0 is returned only here, after the answer is printed; an unknown operation
            // or a wrong argument count returns 1 earlier.
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// Deserializes the whole file as T. The root element must have T's name in the ABRASF
        /// namespace, as its XmlRoot declares, or XmlSerializer throws InvalidOperationException;
        /// the using block closes the file either way.
        /// </summary>
        static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }
    }
}
