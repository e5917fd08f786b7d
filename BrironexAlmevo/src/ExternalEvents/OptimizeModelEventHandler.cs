/*
 * Drives the server-side optimisation of an exported model and, on success, registers the model on
 * the server. Execute gets a file name through RevitEventWrapper.Raise. It opens a progress
 * window, sends the optimise request under an id built from the user id and a timestamp, opens a
 * web socket, and polls on Revit's Idling event. The socket's response and the poll responses
 * share the subscribed flag, so whichever reports first ends the wait. Success leads to a
 * model-create request and then the upload-successful event. Failure closes the window with a
 * message and raises the model-upload event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using NLog;
using Brironex.Almevo.Controller;
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.Optimize;
using Brironex.Almevo.UI;
using Brironex.Almevo.User;
using Brironex.Almevo.WebRequest;
using Brironex.Almevo.WebResponse;
using Brironex.Upload;
using WebSocketSharp;

namespace Brironex.Almevo.ExternalEvents
{

    class OptimizeModelEventHandler : RevitEventWrapper<string>, IUploadProcess
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This is the minimum gap between poll requests, in the units Utils.GetCurrentTimestamp
        /// returns; a poll is sent only once more than 15 units have passed since the last one.
        /// </summary>
        private static int POLL_TIME = 15;

        private ExternalEvent uploadSuccessfulEvent;
        private ExternalEvent uploadRevitModelEvent;
        private OptimizeModelWindow optimizeModelWindow;
        private OptimizeWebSocket optimizeWebSocket;
        private string filename;
        private Document document;
        private string requestID;
        private long optimizationStartTime;
        private UIApplication uiApplication;
        /// <summary>
        /// This flag is true while a result is still awaited. SubscribeIdling sets it, and the
        /// first success, failure, cancellation or Stop clears it. The socket path and the poll
        /// path both check it, so only one of them acts on a result.
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// This flag makes OptimizeModelSuccessful send the model-create request at most once per
        /// run.
        /// </summary>
        private bool optimizationSuccessful;
        /// <summary>
        /// It starts at 0, so on the first run the first Idling tick polls at once, as long as the
        /// current timestamp is above 15.
        /// </summary>
        private long lastTimestamp;

        public override void Execute(UIApplication app, string filename)
        {
            // A cancelled upload ends here, before any window, request or socket is created.
            if (UserData.Instance.m_UploadStatus == UploadController.UploadStatus.UPLOAD_CANCELLED)
                return;

            // The flag is reset on every run, because RevitEventWrapper raises this same handler
            // instance each time.
            optimizationSuccessful = false;
            uiApplication = app;
            document = app.ActiveUIDocument.Document;
            this.filename = filename;

            UploadSuccessfulEventHandler uploadSuccessfulEventHandler = new UploadSuccessfulEventHandler();
            uploadSuccessfulEvent = ExternalEvent.Create(uploadSuccessfulEventHandler);
            uploadRevitModelEvent = ExternalEvent.Create(new UploadModelEventHandler());

            ShowOptimizingWindowModalUI();

            optimizationStartTime = Utils.GetCurrentTimestamp();
            // For example, user id 42 at timestamp 1000 gives "42_1000". The same id goes into the
            // optimise request, the socket handshake and every poll.
            requestID = string.Format("{0}_{1}", UserData.Instance.m_UserID, Utils.GetCurrentTimestamp());

            SendOptimizeModelRequest();
            StartWebSocketConnection();

            // Polling runs on Revit's Idling event, so poll requests start from Revit's UI thread
            // without a separate timer.
            SubscribeIdling();
        }

        private void OnUploadCancelled()
        {
            UserData.Instance.OnUploadCancelled -= OnUploadCancelled;
            optimizeModelWindow.StopOptimizationUI(requestID);
        }

        private void SubscribeIdling()
        {
            // The flag is set before hooking Idling, because StartPolling unhooks itself as soon
            // as it sees the flag false.
            subscribed = true;
            uiApplication.Idling += StartPolling;
        }

        private void UnsubscribeIdling()
        {
            uiApplication.Idling -= StartPolling;
        }

        private void ShowOptimizingWindowModalUI()
        {
            // A window that is still loaded is reused; once it has been closed, a new one is made
            // with this handler, so the window can call Stop.
            if(optimizeModelWindow == null || !optimizeModelWindow.IsLoaded)
                optimizeModelWindow = new OptimizeModelWindow(this);
            // The window is owned by the host's main window but shown with Show, not ShowDialog,
            // so Execute goes on to send the request and open the socket while the window is up.
            IntPtr handle = Process.GetCurrentProcess().MainWindowHandle;
            WindowInteropHelper wih = new WindowInteropHelper(optimizeModelWindow);
            wih.Owner = handle;
            optimizeModelWindow.ShowInTaskbar = false;
            optimizeModelWindow.Show();
        }

        private void OptimizeModelWindowClosed(object sender, EventArgs e)
        {
            optimizeModelWindow.OnUIThread(() =>
            {
                uiApplication.Idling -= StartPolling;
            });
        }

        private void StartWebSocketConnection()
        {
            logger.Debug("Starting web socket connection");
            optimizeWebSocket = new OptimizeWebSocket();
            optimizeWebSocket.RegisterOpen(OnOpen);
            optimizeWebSocket.RegisterMessage(OnMessage);
            optimizeWebSocket.RegisterError(OnError);
            optimizeWebSocket.Connect();
            SendWebsocketConnectionRequested(requestID);
        }

        private void OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            logger.Debug("Error in websocketconnection:{0}", e.Message);
            // A socket error is only logged and tracked; subscribed is untouched, so polling
            // continues and can still deliver the result.
            SendWebsocketError(requestID);
        }

        private void OnOpen(object sender, EventArgs e)
        {
            logger.Debug("Websocket connected, requestID:{0}", requestID);
            // This is the handshake naming the source and the request id, for example
            // {"src":"revit","request_id":"42_1000"}. It is built by string concatenation, so the
            // id is inserted as it is.
            string message = "{\"src\":\"revit\",\"request_id\":\"" + requestID + "\"}";
            optimizeWebSocket.Send(message);

            // The open callback comes from the socket library rather than Revit, so the analytics
            // call is handed to the window's UI thread.
            optimizeModelWindow.OnUIThread(() =>
            {
                SendWebsocketConnected(requestID);
            });
        }

        private void OnMessage(object sender, MessageEventArgs e)
        {
            // Only messages whose Type is "response" are acted on; any other message is ignored.
            OptimizeModelSocketData data = JsonConvert.DeserializeObject<OptimizeModelSocketData>(e.Data);

            if (data.Type.Equals("response"))
            {
                // The window's UI thread handles the flag, the window and the follow-up requests.
                optimizeModelWindow.OnUIThread(() =>
                {
                    // The socket's final answer ends polling as a poll's does, so whichever comes
                    // first is handled once.
                    if (!subscribed)
                        return;
                    subscribed = false;
                    // Any status other than exactly "Success" is treated as a failure.
                    bool success = data.ResponseStatus.Equals("Success");
                    if (success)
                    {
                        logger.Debug("Websocket:Model optimized successfully");
                        OptimizeModelSuccessful();
                    }
                    else
                    {
                        logger.Debug("Websocket:Model optimization failed");
                        OptimizeModelFailed("Optimization failed");
                    }
                    SendOptimizationTimeEvent(success);
                });
                // The socket is closed from its own thread after the UI work is queued, whatever
                // the outcome and even if polling already finished.
                optimizeWebSocket.Close();
            }
        }

        private void OptimizeModelSuccessful()
        {
            logger.Debug("Trying to create model in db");
            if (optimizationSuccessful)
                return;

            // The flag is set before the request is fired, so a second success report returns
            // above instead of creating the model twice.
            optimizationSuccessful = true;
            UpdateServer(filename);
        }

        /// <summary>
        /// Closes the modal progress bar window.
        /// Sets upload status to IDLE.
        /// Coose on UI thread using optimizeModelWindow.CloseOnUIThread(error);
        /// Sends event for upload process complete with success = false.
        /// </summary>
        /// <param name="error"></param>
        private void OptimizeModelFailed(string error)
        {
            // The status is back at IDLE before the model-upload event is raised.
            UserData.Instance.m_UploadStatus = UploadController.UploadStatus.IDLE;
            optimizeModelWindow.CloseOnUIThread(error);
            SendUploadProcessEvent(false);
            uploadRevitModelEvent.Raise();
        }

        /// <summary>
        /// Sends the optimize model request.
        /// </summary>
        private void SendOptimizeModelRequest()
        {
            logger.Debug("Sending optimize model request");
            // Both the request here and ExtractModelData use the document's file name as folder
            // and stem. If Utils.GetFileName returns "House", the path is "House/House.obj".
            // objFilename is only the last segment of the exported file's path.
            string objFilename = Path.GetFileName(filename);
            string exportPath = Utils.GetFileName(document.PathName);
            string objPath = exportPath + "/" + exportPath + ".obj";
            OptimizeRequest request = new OptimizeRequest(objFilename, objPath, requestID);
            request.Execute();

        }

        private void UpdateServer(string filePath)
        {
            logger.Debug("Model create request fired.");
            // The status stays UPDATING_ON_SERVER until the completion handler or the error
            // handler sets it back to IDLE.
            UserData.Instance.m_UploadStatus = UploadController.UploadStatus.UPDATING_ON_SERVER;
            ModelCreateRequest request = new ModelCreateRequest(ExtractModelData(filePath));

            // Exactly one of these callbacks ends the server update: completion goes on to the
            // success event, and an error only closes the window.
            request.OnRequestComplete += ModelCreateRequestCompleted;
            request.OnReqestError += ModelCreateRequestFailed;
            request.Execute();
        }

        private WebData.ModelData ExtractModelData(string filePath)
        {
            long projectId = UserData.Instance.GetProjectID();
            string exportPath = Utils.GetFileName(document.PathName);
            string folderPath = exportPath + "/" + exportPath + ".obj";
            // The server path is the original-file directory constant plus the exported file's
            // name. The size is read from the local file, so that file must still exist here;
            // FileInfo.Length throws otherwise.
            string originalFilePath = AlmevoUploadManager.ORIGINAL_FILE_DIRECTORY + Path.GetFileName(filePath);
            long size = new FileInfo(filePath).Length;
            // These two values are sent as fixed values, 1 and 1, for every model.
            float metrics = 1;
            int upAxis = 1;
            WebData.ModelData modelData = new WebData.ModelData(projectId, originalFilePath, size, "revit", metrics, upAxis, folderPath, UserData.Instance.ThumbnailName, document);
            return modelData;
        }

        /// <summary>
        /// Called when model create request is completed.
        /// Sets upload status to IDLE and finishes the upload.
        /// </summary>
        /// <param name="response">The model create response.</param>
        private void ModelCreateRequestCompleted(ModelCreateResponse response)
        {
            // This is the only path that raises the upload-successful event.
            UserData.Instance.m_UploadStatus = UploadController.UploadStatus.IDLE;
            UploadFinished();
        }

        /// <summary>
        /// Closes the modal progress bar.
        /// Raises the event for upload success process.
        /// </summary>
        private void UploadFinished()
        {
            logger.Debug("Model created successfully.");
            optimizeModelWindow.CloseOnUIThread();
            uploadSuccessfulEvent.Raise();
        }
        
        /// <summary>
        /// Closes the modal progress bar.
        /// Sets upload status to IDLE
        /// </summary>
        /// <param name="message">The description why it failed</param>
        private void ModelCreateRequestFailed(string message)
        {
            logger.Debug("Model creation failed:{0}", message);
            UserData.Instance.m_UploadStatus = UploadController.UploadStatus.IDLE;
            // The request's message goes only to the log; the user sees a fixed text, and no
            // analytics or upload event is sent on this path.
            optimizeModelWindow.CloseOnUIThread("Could not optimize the model. Try to use sections.");
        }

        /// <summary>
        /// Polls every 15s to servers to check the status of model optimization.
        /// sends the request fox polling.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void StartPolling(object sender, IdlingEventArgs args)
        {
            // On the first Idling tick after subscribed is cleared or the upload is cancelled, the
            // handler unhooks itself, so polling does not outlive the job.
            if(!subscribed || UserData.Instance.m_UploadStatus == UploadController.UploadStatus.UPLOAD_CANCELLED)
            {
                logger.Debug("Unsubscribed from polling");
                uiApplication.Idling -= StartPolling;
                return;
            }

            long currentTimeStamp = Utils.GetCurrentTimestamp();

            // For example, with the last poll at 1000, a tick at 1015 sends nothing because 15 is
            // not greater than 15; a tick at 1016 sends a poll and stores 1016.
            if (currentTimeStamp - lastTimestamp > POLL_TIME)
            {
                logger.Debug("Sending poll request");
                OptimizePollRequest request = new OptimizePollRequest(requestID);
                // Each poll is a new request object. Earlier polls may still be pending, and their
                // late responses are filtered by subscribed in OnPollingRequestComplete.
                request.OnRequestComplete += OnPollingRequestComplete;
                request.Execute();
                lastTimestamp = currentTimeStamp;
            }
        }

        /// <summary>
        /// Polling has been completed it might be any of 4 cases
        /// 1. Success: model has been optimized successfully.
        /// 2. Failure: model was not optimized
        /// 3. Incomplete: model is still processing, keep polling.
        /// 4. Cancelled: stop polling
        /// </summary>
        /// <param name="response"></param>
        private void OnPollingRequestComplete(OptimizePollResponse response)
        {
            // After cancellation, responses are dropped without touching subscribed; StartPolling
            // unhooks on its next tick because it checks the same status.
            if (UserData.Instance.m_UploadStatus == UploadController.UploadStatus.UPLOAD_CANCELLED)
            {
                return;
            }
            logger.Debug("Polling request result:{0}", response.Status);
            if (!subscribed)
                return;
            // Any status not listed here, such as one for work still in progress, leaves
            // subscribed true, so the next Idling tick polls again.
            if (response.Status.Equals("Success"))
            {
                subscribed = false;
                OptimizeModelSuccessful();
                return;
            }
            else if (response.Status.Equals("Failure"))
            {
                subscribed = false;
                OptimizeModelFailed("Optimization failed.");
                return;
            }
            else if (response.Status.Equals("Cancelled"))
            {
                // Cancelled only stops the waiting; the window is not closed and no event is
                // raised here.
                subscribed = false;
                return;
            }
        }

        private void StopPolling()
        {
            logger.Debug("Polling stopped.");
            optimizeModelWindow.OnUIThread(() =>
            {
                UnsubscribeIdling();
            });
        }

        private void SendUploadProcessEvent(bool success)
        {
            Dictionary<string, object> prop = new Dictionary<string, object>();
            prop.Add("description", "Upload process completed");
            prop.Add("status", success);
            // The time taken is measured from the upload's start time in UserData, in
            // GetCurrentTimestamp units, so it covers the whole process, not only the
            // optimisation.
            prop.Add("time-taken", Utils.GetCurrentTimestamp() - UserData.Instance.uploadStartTime);
            MixPanelManager.GetInstance().TrackAsync(MixpanelEventName.UPLOAD_PROCESS_COMPLETE, prop);
        }

        private void SendOptimizationTimeEvent(bool success)
        {
            Dictionary<string, object> prop = new Dictionary<string, object>();
            prop.Add("description", "Optimization completed");
            prop.Add("status", success);
            // This time is measured from optimizationStartTime, set in Execute just after the
            // window opens.
            prop.Add("time-taken", Utils.GetCurrentTimestamp() - optimizationStartTime);
            MixPanelManager.GetInstance().TrackAsync(MixpanelEventName.OPTIMIZATION_TIME, prop);
        }

        private void SendWebsocketConnected(string reqId)
        {
            Dictionary<string, object> prop = new Dictionary<string, object>();
            prop.Add("description", "Websocket connected");
            prop.Add("request_id", reqId);
            MixPanelManager.GetInstance().TrackAsync(MixpanelEventName.WEBSOCKET_CONNECTED, prop);
        }

        private void SendWebsocketError(string reqId)
        {
            Dictionary<string, object> prop = new Dictionary<string, object>();
            prop.Add("description", "Websocket error");
            prop.Add("request_id", reqId);
            MixPanelManager.GetInstance().TrackAsync(MixpanelEventName.WEBSOCKET_ERROR, prop);
        }

        private void SendWebsocketConnectionRequested(string reqId)
        {
            Dictionary<string, object> prop = new Dictionary<string, object>();
            prop.Add("description", "Websocket connection requested");
            prop.Add("request_id", reqId);
            MixPanelManager.GetInstance().TrackAsync(MixpanelEventName.WEBSOCKET_CONNECTION_REQUESTED, prop);
        }

        /// <summary>
        /// Called from the window to cancel: it ends polling, and the window is given the request id
        /// so it can stop the job.
        /// </summary>
        public void Stop()
        {
            subscribed = false;
            optimizeModelWindow.StopOptimizationUI(requestID);
        }
    }
}
