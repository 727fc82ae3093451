/*
 * Runs the negotiation between a listener started through Harness and a requester over loopback,
 * each test in a fresh folder on a free port. Tests either edit the resource files that the sides
 * read from that folder, or drive the requester by hand through NegotiationProtocolClass with a
 * request document built by Document and Resource. Outcomes are checked through the SIP response
 * type, the resource value in the response body, whether each Side reaches its end, and lines in
 * the log files each side writes.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

using NorroRel.TRAMP.Negotiation;
using NorroRel.TRAMP.NegotiationProtocol;
using NorroRel.TRAMP.negotiation_and_data_transfer_module;
using NorroRel.TRAMP.State;
using Xunit;

namespace NorroRel.TRAMP.Tests
{
    public class NegotiationTests
    {
        /// <summary>
        /// Each case breaks the requester's local_resources.xml in one way: changing the
        /// application name gives a 404, and lowering the memory value from 2048 to 256 gives a
        /// 488; for a 404 the two sides log different reason wording, for a 488 the same.
        /// </summary>
        [Theory]
        [InlineData("<appName>TestApplication</appName>", "<appName>OtherApplication</appName>", "SIP/2.0 404 NOT FOUND", "due to non-existant resources", "because wanted application is not found")]
        [InlineData("<value>2048</value>", "<value>256</value>", "SIP/2.0 488 NOT ACCEPTABLE HERE", "due to insufficient resources", "due to insufficient resources")]
        public void RefusedRequestAbortsBothSidesAfterTheAck(string requestPart, string replacement, string statusLine, string requesterReason, string listenerReason)
        {
            Harness.EnterFreshFolder();
            // The shipped file must already be in the fresh folder, since it is read before it is
            // rewritten.
            string request = Harness.TempPath("local_resources.xml");
            // Replace does nothing when the text is absent, so a case only tests something if the
            // shipped file contains requestPart.
            File.WriteAllText(request, File.ReadAllText(request).Replace(requestPart, replacement));
            int port = Harness.FreePort();

            Side listener = Harness.Listener(Harness.Logger("listener.log"), port);
            // The requester runs the whole NegotiationClass path as a CONNECT to the listener's
            // port, so its own local_resources.xml supplies the request.
            Side requester = new Side(() => new NegotiationClass(Harness.Logger("requester.log"), "127.0.0.1", ActionType.CONNECT, IPAddress.Loopback, port).Negotiate());

            // A refused request ends neither side, so both checks expect false; the logs then show
            // where each side stopped.
            Assert.False(requester.Finished());
            Assert.False(listener.Finished());
            string requesterLog = Harness.LogFile("requester.log");
            // The expected text includes the blank line before the status line, so the status line
            // must open the received content.
            Assert.Contains("Received the following content: \r\n\r\n" + statusLine, requesterLog);
            Assert.Contains("NorroRel.TRAMP.Negotiation.AckResponseToNegotiationRequest(): Acknowledged negative negotiation response " + requesterReason, requesterLog);
            Assert.Contains("NorroRel.TRAMP.Negotiation.ReceiveAckOnResponseToNegotiationRequest(): Received ack on negative response " + listenerReason, Harness.LogFile("listener.log"));
        }

        /// <summary>
        /// Each side validates its own file against the schema before it uses it, and stops there
        /// when the file fails.
        /// </summary>
        [Theory]
        [InlineData("local_resources.xml", "requester.log")]
        [InlineData("application_resource_needs.xml", "listener.log")]
        public void LocalFileThatFailsTheSchemaAbortsTheNegotiation(string file, string abortingLog)
        {
            Harness.EnterFreshFolder();
            // Deleting every <unit>MB</unit> element is what makes the file fail the schema; the
            // other side's file stays as shipped.
            File.WriteAllText(Harness.TempPath(file), File.ReadAllText(Harness.TempPath(file)).Replace("<unit>MB</unit>", ""));
            int port = Harness.FreePort();

            Side listener = Harness.Listener(Harness.Logger("listener.log"), port);
            Side requester = new Side(() => new NegotiationClass(Harness.Logger("requester.log"), "127.0.0.1", ActionType.CONNECT, IPAddress.Loopback, port).Negotiate());

            Assert.False(requester.Finished());
            Assert.False(listener.Finished());
            // Only the log named by abortingLog is checked, which is the side whose file was
            // broken.
            Assert.Contains("ValidateResourceVaraiblePresentationSystemInstanceFromFile(): An error occured while validating resource variable instance file.", Harness.LogFile(abortingLog));
        }

        [Fact]
        public void RequestThatFailsTheSchemaIsAnsweredWithBadRequest()
        {
            Harness.EnterFreshFolder();
            int port = Harness.FreePort();
            Side listener = Harness.Listener(Harness.Logger("listener.log"), port);

            // The unit is removed from the Resource string before Document wraps it, so only the
            // request is malformed and the listener's own files stay valid.
            SIPPayloadState response = Request(port, Document("pull", Resource("true", "2048 MB", "eq").Replace("<unit>MB</unit>", "")));

            Assert.Equal(SIPPayloadState.receivedResponseType.BADREQUEST, response.rType);
            Assert.False(listener.Finished());
            Assert.Contains("NorroRel.TRAMP.Negotiation.ReceiveAckOnResponseToNegotiationRequest(): Received ack on negative response due to malformed request", Harness.LogFile("listener.log"));
        }

        /// <summary>
        /// The shipped application needs memory (size) and processor (cores); an offer that
        /// matches the memory but lacks a later variable or resource is refused.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("<resourceVariable><name>processor</name><resource><pn>threads</pn><required>true</required><value>2</value><unit>cores</unit><co>eq</co></resource></resourceVariable>")]
        public void OfferLackingALaterNeedIsRefused(string processor)
        {
            Harness.EnterFreshFolder();
            int port = Harness.FreePort();
            Side listener = Harness.Listener(Harness.Logger("listener.log"), port);

            // Inserting the text before the closing tag adds it as a second resourceVariable after
            // memory; the empty case leaves out the processor variable entirely, and the other
            // adds one whose only resource is named threads.
            SIPPayloadState response = Request(port, Document("pull", Resource("true", "2048 MB", "eq")).Replace("</resourceVariables>", processor + "</resourceVariables>"));

            // The refusal is 488, not the 400 that a request failing the schema gets.
            Assert.Equal(SIPPayloadState.receivedResponseType.NOTACCEPTABLEHERE, response.rType);
            Assert.False(listener.Finished());
        }

        [Fact]
        public void PushRequestIsMatchedAgainstTheListenersOwnResources()
        {
            Harness.EnterFreshFolder();
            int port = Harness.FreePort();
            // It stays null until the listener's callback sets it, so the final Assert.False also
            // fails if the callback never ran.
            bool? source = null;
            Side listener = Harness.Listener(Harness.Logger("listener.log"), port, negotiated => source = negotiated);

            // The shipped local_resources.xml offers 2048 MB with 'eq'; the request needs at least
            // 1024 MB. Matched the other way round, this would be a 488.
            SIPPayloadState response = Request(port, Document("push", Resource("true", "1024 MB", "ge")));

            Assert.True(listener.Finished());
            Assert.Equal(SIPPayloadState.receivedResponseType.OK, response.rType);
            // The answer carries the request's 1024 MB, so in a push the request's resource is the
            // need and the listener's 2048 MB is the offer.
            Assert.Equal("1024 MB", AnsweredValue(response));
            Assert.False(source, "the listener of a push is the destination");
        }

        /// <summary>
        /// The listener's application needs one resource; the request offers one. A MATCH answers
        /// with the needed resource, a NOMATCH or SUPPORTED with the offered one.
        /// </summary>
        [Theory]
        [InlineData("eq", "4 GB", "true", "4 gb", "OK", "4 GB")]
        [InlineData("eq", "4 GB", "true", "5 GB", "NOTACCEPTABLEHERE", "5 GB")]
        [InlineData("eq", "4 GB", "true", "4 MB", "NOTACCEPTABLEHERE", "4 MB")]
        [InlineData("ne", "4 GB", "true", "5 GB", "OK", "4 GB")]
        [InlineData("ne", "4 GB", "true", "4 GB", "NOTACCEPTABLEHERE", "4 GB")]
        [InlineData("gt", "512 MB", "true", "1024 MB", "OK", "512 MB")]
        [InlineData("gt", "512 MB", "true", "512 MB", "NOTACCEPTABLEHERE", "512 MB")]
        [InlineData("lt", "100 MB", "true", "80 MB", "OK", "100 MB")]
        [InlineData("lt", "100 MB", "true", "100 MB", "NOTACCEPTABLEHERE", "100 MB")]
        [InlineData("le", "4 MB", "true", "4 MB", "OK", "4 MB")]
        [InlineData("le", "4 MB", "true", "5 MB", "NOTACCEPTABLEHERE", "5 MB")]
        [InlineData("ge", "2048 MB", "true", "2048 MB", "OK", "2048 MB")]
        [InlineData("ge", "2048 MB", "true", "1024 MB", "NOTACCEPTABLEHERE", "1024 MB")]
        [InlineData("range", "0 MB", "true", "2 MB", "OK", "0 MB")]
        [InlineData("range", "0 MB", "true", "8 MB", "OK", "0 MB")]
        [InlineData("range", "0 MB", "true", "1 MB", "NOTACCEPTABLEHERE", "1 MB")]
        [InlineData("range", "0 MB", "true", "9 MB", "NOTACCEPTABLEHERE", "9 MB")]
        [InlineData("eq", "4 GB", "false", "5 GB", "OK", "5 GB")]
        [InlineData("EQ", "4 GB", "true", "4 GB", null, null)]
        public void ListenerMatchesTheOfferAgainstTheApplicationsNeeds(string co, string need, string required, string offer, string expectedResponse, string expectedValue)
        {
            // Each case pits the need (co, value, required) against an offer: "4 gb" matching "4
            // GB" shows the unit compare ignores case; the range need is bounded 2 to 8 MB, so 2
            // and 8 pass and 1 and 9 fail; a need with required false accepts 5 GB against eq 4
            // GB; the operator "EQ" is not recognised, which is the null case.
            Harness.EnterFreshFolder();
            // The application's needs file is replaced whole by a document with this one memory
            // resource.
            File.WriteAllText(Harness.TempPath("application_resource_needs.xml"), Document("pull", Resource(required, need, co)));
            int port = Harness.FreePort();
            Side listener = Harness.Listener(Harness.Logger("listener.log"), port);

            SIPPayloadState response = null;
            // response is set inside the delegate, so it is read only after requester.Finished()
            // has returned true.
            Side requester = new Side(() => response = Request(port, Document("pull", Resource("true", offer, "eq"))));

            if (expectedResponse == null)
            {
                // An operator the listener does not know ends both sides.
                Assert.False(listener.Finished());
                Assert.False(requester.Finished());
                Assert.Contains("Unsupported comparison operator '" + co + "'", Harness.LogFile("listener.log"));
                return;
            }
            // The requester finishes on a 200 and on a 488 alike, since Request stops after
            // sending its ack.
            Assert.True(requester.Finished());
            // The enum name is compared as text, so expectedResponse must spell a
            // receivedResponseType member.
            Assert.Equal(expectedResponse, response.rType.ToString());
            Assert.Equal(expectedValue, AnsweredValue(response));
            // The listener goes on only after a 200.
            Assert.Equal(expectedResponse == "OK", listener.Finished());
        }

        /// <summary>
        /// The requester as the program's own SIP layer speaks it, with a request of the test's.
        /// </summary>
        static SIPPayloadState Request(int port, string document)
        {
            // The calls must run in this order: connect, send the INVITE with the document as
            // body, read the response, then ack; payloadState holds the response read at the third
            // step.
            NegotiationProtocolClass protocol = new NegotiationProtocolClass(Harness.Logger("requester.log"));
            protocol.ConnectNegotiationProtocolSync(IPAddress.Loopback, port);
            byte[] payload = Encoding.UTF8.GetBytes(document);
            // The byte length of the UTF-8 encoding is passed, not the string's character count.
            protocol.SendNegotiationRequest(IPAddress.Loopback, "127.0.0.1", payload, payload.Length);
            protocol.ReceiveResposeAfterNegotiationRequest();
            protocol.SendAckToNegotiationResponse();
            return protocol.payloadState;
        }

        /// <summary>
        /// Builds a document for application TestApplication with a single memory variable;
        /// direction pull matches the request against the listener application's needs, and push
        /// matches it against the listener's own resources.
        /// </summary>
        static string Document(string direction, string resource)
        {
            return "<resourceVariables><direction>" + direction + "</direction><appName>TestApplication</appName>"
                + "<resourceVariable><name>memory</name>" + resource + "</resourceVariable></resourceVariables>";
        }

        /// <summary>
        /// One resource from "value unit"; a range is from 2 to 8.
        /// </summary>
        static string Resource(string required, string valueAndUnit, string co)
        {
            // valueAndUnit must hold a space: "4 GB" gives value 4 and unit GB, and with no space
            // parts[1] throws IndexOutOfRangeException. The range bounds are always 2 and 8,
            // whatever the value.
            string[] parts = valueAndUnit.Split(' ');
            return "<resource><pn>size</pn><required>" + required + "</required><value>" + parts[0] + "</value><unit>" + parts[1] + "</unit><co>" + co + "</co>"
                + (co == "range" ? "<minimum>2</minimum><maximum>8</maximum>" : "") + "</resource>";
        }

        /// <summary>
        /// Parses the response body as UTF-8 XML and joins the first resource's value and unit, for
        /// example "1024 MB"; a body without them throws NullReferenceException.
        /// </summary>
        static string AnsweredValue(SIPPayloadState response)
        {
            XmlDocument answer = new XmlDocument();
            answer.LoadXml(Encoding.UTF8.GetString(response.content));
            return answer.SelectSingleNode("//resource/value").InnerText + " " + answer.SelectSingleNode("//resource/unit").InnerText;
        }
    }
}
