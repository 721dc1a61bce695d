/*
 * Builds a BureauDePoste that works in the folder given as the first argument, subscribes an
 * in-process Listener to "Notif" and turns on local poste restante before anything is posted. Each
 * further argument becomes one event: "Notif" goes through NotifFactory, a type known to
 * EventTemplate is built from its template, and any other type is reported and skipped. Every
 * event gets this machine's name before it is posted as XML, and the answer is printed. The
 * program then waits for the queue to drain, closes the bureau and prints its counters and the
 * PosteRestante files found in the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Cyravo.CymeVo.Example
{
    /// <summary>
    /// Posts one event of each type given to a post office that stores what nobody takes.
    /// Usage: CymeVo.Example.exe folder type...
    /// </summary>
    class Program
    {
        class Listener : INgcEventsListener
        {
            /// <summary>
            /// Parses the XML back into an event with NgcEventFactory, prints three of its
            /// attributes, and answers with an AvisPostal marked OK, as XML text.
            /// </summary>
            public string Poste(string ev)
            {
                INgcEvent received = new NgcEventFactory().CreateFromXml(ev);
                Console.WriteLine("Listener got {0} #{1} from {2}", received.GetValue("Type"), received.GetValue("ExtKey"), received.GetValue("MachineName"));
                AvisPostal avis = new AvisPostal();
                avis.IsOk = true;
                return avis.ToString();
            }
        }

        static void Main(string[] args)
        {
            // At least one argument is needed; with none, indexing args throws
            // IndexOutOfRangeException.
            string folder = args[0];
            BureauDePoste bureau = new BureauDePoste("Example");
            bureau.WorkingFolder = folder;
            bureau.UseLocalPosteRestante = true;
            bureau.Abonne(new Listener(), "Notif");

            NotifFactory notifs = new NotifFactory(new NotifCreator(Environment.MachineName, "Example"));
            foreach (string type in args.Skip(1))
            {
                INgcEvent ev;
                if (type == "Notif")
                {
                    ev = notifs.Create(new NotifCode("1", "Example", null));
                }
                else if (EventTemplate.EventTypes.Contains(type))
                {
                    ev = new NgcEventFactory().CreateFromType(type);
                }
                else
                {
                    Console.WriteLine("{0}: not defined in EventsDef.xml", type);
                    continue;
                }
                ev.SetValue("MachineName", Environment.MachineName);
                Console.WriteLine("Poste({0}): {1}", type, bureau.Poste(ev.ToXml()));
            }

            // Waits at most 200 × 50 ms, that is 10 seconds, for FifoLevel to reach 0 before
            // closing.
            for (int i = 0; i < 200 && bureau.FifoLevel > 0; i++)
            {
                Thread.Sleep(50);
            }
            bureau.Close();

            Console.WriteLine("Submitted: {0}, Sent: {1}, Refused: {2}", bureau.EventsSubmittedQty, bureau.EventsSentQty, bureau.EventsRefusedQty);
            foreach (string file in Directory.GetFiles(folder, "PosteRestante_*.xml"))
            {
                Console.WriteLine("Stored: {0}", file);
            }
        }
    }
}
