/*
 * Builds a read-only network status from an XML element. State is mapped from the text of a State
 * node (Ok, Warning or Ko), and HttpStatus, HttpError and Advice copy the text of nodes with the
 * same names. Any missing node leaves its property at its default value.
 */
using System.Xml;

namespace Cyravo.CymeVo
{
    public class NetworkStatus : INetworkStatus
	{
        public NetworkStatus(XmlElement network)
        {
            Network = network;
            if (network != null)
            {
                // The //State XPath starts at the root of the owner document, not at network, so
                // the first State node anywhere in that document is used.
                var stateNode = network.SelectSingleNode("//State");
                if (stateNode != null)
                {
                    // The match is case-sensitive; any other text leaves State at the enum's
                    // default value.
                    switch (stateNode.InnerText)
                    {
                        case "Ok":
                            State = NetworkState.OK;
                            break;

                        case "Warning":
                            State = NetworkState.Warning;
                            break;

                        case "Ko":
                            State = NetworkState.KO;
                            break;
                    }
                }

                var httpStatusNode = network.SelectSingleNode("//HttpStatus");
                if (httpStatusNode != null)
                    HttpStatus = httpStatusNode.InnerText;

                var httpErrorNode = network.SelectSingleNode("//HttpError");
                if (httpErrorNode != null)
                    HttpError = httpErrorNode.InnerText;

                var adviceNode = network.SelectSingleNode("//Advice");
                if (adviceNode != null)
                    Advice = adviceNode.InnerText;
            }
        }

        #region Properties

        public NetworkState State { get; private set; }

        public string HttpStatus { get; private set; }

        public string HttpError { get; private set; }

        public string Advice { get; private set; }

        public XmlElement Network { get; private set; }

        #endregion Properties
	}
}
