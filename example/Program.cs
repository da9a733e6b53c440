// Does the invoice host program's part: creates the plug-in, asks its version and folder, and
// calls the operation named on the command line.
using nfsecomum;
using nfsetipos;
using System;
using System.IO;
using System.Xml.Serialization;

namespace example
{
    class Program
    {
        static int Main(string[] args)
        {
            // The producao that RetornaURLs returns is the address every operation below receives,
            // and the tests export into that same value as a folder.
            IPluginSolucao plugin = new plugins.plugin_conam();
            string versao = "", producao = "", homologacao = "", resposta = "";
            plugin.Versao(ref versao);
            Console.WriteLine("Versao " + versao);
            plugin.RetornaURLs(ref producao, ref homologacao);

            // With no arguments the switch gets "" and falls to default, which prints the usage on
            // standard error and exits with code 1.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "EnviarLoteRps":
                    BeltaroEnviarLoteRpsEnvio envio;
                    // The second argument names an XML file whose root XmlSerializer must map to
                    // BeltaroEnviarLoteRpsEnvio, by default an element of that name. The other
                    // operations send empty requests instead.
                    using (var arquivo = File.OpenRead(args[1]))
                        envio = (BeltaroEnviarLoteRpsEnvio)new XmlSerializer(typeof(BeltaroEnviarLoteRpsEnvio)).Deserialize(arquivo);
                    // No certificate is passed; resposta receives the plug-in's answer text.
                    plugin.BeltaroEnviarLoteRps(envio, producao, null, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    // Sends one attempt with zero interval. The tests expect this operation and
                    // the four below to answer with a not-implemented message.
                    plugin.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), producao, null, 1, 0, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(new BeltaroConsultarLoteRpsEnvio(), producao, null, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), producao, null, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), producao, null, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio(), producao, null, ref resposta);
                    break;
                default:
                    Console.Error.WriteLine("uso: example EnviarLoteRps ARQUIVO.xml | EnviarLoteRpsSincrono | ConsultarLoteRps | CancelarNfse | ConsultarNfse | ConsultarNfseRps");
                    return 1;
            }
            // Reached only after a known operation; the answer is printed and 0 returned whatever
            // the answer says.
            Console.WriteLine(resposta);
            return 0;
        }
    }
}
