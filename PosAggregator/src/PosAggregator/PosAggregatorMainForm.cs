/*
 * Main window of the aggregator module, built on the base form's client hooks, which create, set
 * up, message and delete PosAggregatorClient instances. CreateClient subscribes to each client's
 * start, complete and fail events. Each handler logs the event and sends a NOTIFY_START,
 * NOTIFY_COMPLETE or NOTIFY_FAIL message to the core. Incoming actions go through a static table
 * in which only PULLDATA is mapped; any other action goes to UnknownEvent. A client of any other
 * type is only logged as a type error.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DRAREREX.GUI;
using DRAREREX.Misc;
using DRAREREX.Clients.Interface;

namespace PosAggregator
{
    public class PosAggregatorMainForm : BaseMainForm, ILogWriter
    {
        /// <summary>
        /// Used on load as both the window title and the tray icon tooltip.
        /// </summary>
        private const string MODULE_NAME = "Pos Aggregator";

        private System.ComponentModel.IContainer components;

        public PosAggregatorMainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs through the Load handler wired in InitializeComponent; it overrides the designer
        /// title and turns off the base form's About button.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            Text = MODULE_NAME;
            notifyIcon.Text = MODULE_NAME;
            HasAboutButton = false;
        }

        /// <summary>
        /// Port value handed to the base form through this override, fixed at 2245 for this module.
        /// </summary>
        protected override int CoreObjectPort
        {
            get { return 2245; }
        }

        /// <summary>
        /// Builds the client from the message's source type and id and its "name" and "__slave_id"
        /// params, passing this form as the last argument.
        /// </summary>
        protected override IITVClient CreateClient(Msg msg)
        {
            PosAggregatorClient client = 
                new PosAggregatorClient(msg.SourceType, msg.SourceId, msg.GetParam("name"), msg.GetParam("__slave_id"), this);
            // Each lambda captures client, so its notifications carry that client's Type and Id as
            // their source.
            client.TaskStarted += (sender, e) =>
                {
                    WriteLine("START");
                    var cmsg = new Msg(client.Type, client.Id, "NOTIFY_START");
                    cmsg.SetParam("server", e.Server.Slave);
                    SendMsgToCore(cmsg);
                };
            // Writes a multi-line report to the log, then sends the same fields as named params.
            client.TaskComplete += (sender, e) =>
            {
                // Null counts print as 0 through ??, while the params below pass the nullable
                // values unchanged; a null FinishTime or LastTime prints as empty text.
                string message =
                    string.Format(
                    "COMPLETE\r\n" +
                    "                        Server         ={0}\r\n" +
                    "                        Source         ={1}\r\n" +
                    "                        User           ={2}\r\n" +
                    "                        Message        ={3}\r\n" +
                    "                        StartTime      ={4}\r\n" +
                    "                        FinishTime     ={5}\r\n" +
                    "                        LastTime       ={6}\r\n" +
                    "                        DetailCount    ={7}\r\n" +
                    "                        EventCount     ={8}\r\n" +
                    "                        MasterCount    ={9}\r\n" +
                    "                        StatusLogCount ={10}\r\n" +
                    "                        RestoreFromFail={11}",
                        e.Result.Server, 
                        e.Result.Source, 
                        e.Result.User, 
                        e.Result.Message, 
                        e.Result.StartTime, 
                        e.Result.FinishTime, 
                        e.Result.LastTime, 
                        e.Result.DetailCount??0, 
                        e.Result.EventCount??0, 
                        e.Result.MasterCount??0, 
                        e.Result.StatusLogCount??0, 
                        e.RestoreFromFail);
                WriteLine(message);

                // Sends both Slave (the status's slave name) and Server (the result's server);
                // these keys are capitalised, unlike "server" in the start and fail notices.
                var cmsg = new Msg(client.Type, client.Id, "NOTIFY_COMPLETE");
                cmsg.SetParam("Slave", e.Server.Slave);
                cmsg.SetParam("Server", e.Result.Server); 
                cmsg.SetParam("Source", e.Result.Source); 
                cmsg.SetParam("User", e.Result.User); 
                cmsg.SetParam("Message", e.Result.Message); 
                cmsg.SetParam("StartTime", e.Result.StartTime); 
                cmsg.SetParam("FinishTime", e.Result.FinishTime); 
                cmsg.SetParam("LastTime", e.Result.LastTime); 
                cmsg.SetParam("DetailCount", e.Result.DetailCount);
                cmsg.SetParam("EventCount", e.Result.EventCount);
                cmsg.SetParam("MasterCount", e.Result.MasterCount); 
                cmsg.SetParam("StatusLogCount", e.Result.StatusLogCount);
                cmsg.SetParam("RestoreFromFail", e.RestoreFromFail);
                SendMsgToCore(cmsg);
            };
            client.TaskFail += (sender, e) =>
                {
                    // The failure text goes both to the log and into the "status" param.
                    WriteLine(e.Message);
                    var cmsg = new Msg(client.Type, client.Id, "NOTIFY_FAIL");
                    cmsg.SetParam("status", e.Message);
                    cmsg.SetParam("server", e.Server.Slave);
                    SendMsgToCore(cmsg);
                };
            return client;
        }

        /// <summary>
        /// Forwards the setup message to the client; a client of any other type is only logged.
        /// </summary>
        protected override void SetupClient(IITVClient client, Msg msg)
        {
            PosAggregatorClient aggrClient = client as PosAggregatorClient;
            if (aggrClient != null)
                aggrClient.Setup(msg);
            else
                onTypeError(client.GetType());
        }

        /// <summary>
        /// Calls Delete before Dispose on aggregator clients; a client of any other type is only
        /// logged.
        /// </summary>
        protected override void OnDeleteClient(IITVClient client)
        {
            PosAggregatorClient aggrClient = client as PosAggregatorClient;
            if (aggrClient != null)
            {
                aggrClient.Delete();
                aggrClient.Dispose();
                aggrClient = null;
            }
            else
                onTypeError(client.GetType());
        }

        /// <summary>
        /// Action-name-to-handler table shared by all instances; the default comparer is
        /// case-sensitive, so "pulldata" would not match. A new action is added by adding an entry
        /// here.
        /// </summary>
        static readonly Dictionary<string, Action<PosAggregatorClient, Msg>> MessageToAction = new Dictionary<string, Action<PosAggregatorClient, Msg>>
            {{
                 "PULLDATA", (client, msg) => { client.PullData(msg); }
             }};

        protected override void OnProcessMessage(IITVClient client, Msg msg)
        {
            PosAggregatorClient aggrClient = client as PosAggregatorClient;
            if (aggrClient != null)
            {
                Action<PosAggregatorClient, Msg> aggr;
                // An unmapped action is passed to UnknownEvent instead of throwing.
                if (MessageToAction.TryGetValue(msg.Action, out aggr))
                {
                    aggr(aggrClient, msg);
                }
                else
                {
                    UnknownEvent(msg);
                }
            }
            else
                onTypeError(client.GetType());
        }

        /// <summary>
        /// Logs the runtime type of a client that is not a PosAggregatorClient.
        /// </summary>
        private void onTypeError(Type type)
        {
            string msg = string.Format("Unknown client type: {0}", type);
            WriteLine(msg);
        }

        /// <summary>
        /// ILogWriter entry point that routes text to WriteLine.
        /// </summary>
        public void WriteLog(string msg)
        {
            WriteLine(msg);
        }

        /// <summary>
        /// Releases the designer components container only when disposing is true, then always
        /// calls the base.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the components container that Dispose releases and hooks MainForm_Load; the Text
        /// set here is replaced on load.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            Name = "MainForm";
            Text = "PosAggregator";
            Load += new EventHandler(MainForm_Load);
        }
    }
}
