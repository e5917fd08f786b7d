/*
 * Holds the event names and a few property keys that callers pass to MixPanelManager.TrackAsync.
 * Each value is the exact string the analytics service receives. Renaming a constant changes
 * nothing on the wire, but changing its value sends events under a new name.
 */
namespace Brironex.Almevo.Mixpanel
{
	class MixpanelEventName
	{
        public const string PLUGIN_LOADED = "plugin-loaded";
        public const string LOGIN = "login";
        public const string LOGOUT = "logout";
        public const string UPLOAD_THUMBNAIL = "upload-thumbnail";
        /// <summary>
        /// The OBJ_EXPORT values name an upload, not only an export.
        /// </summary>
        public const string OBJ_EXPORT_STARTED = "obj-export-upload-started";
        public const string OBJ_EXPORT_UPLOADED = "obj-export-uploaded";
        public const string OBJ_EXPORT_FAILED = "obj-export-upload-failed";
        public const string MODEL_CREATE_API = "model-create-api";
        public const string MODEL_CREATE_API_SUCCESS = "model-create-api-success";
        public const string MODEL_CREATE_API_FAILED = "model-create-api-failed";
        public const string OPTIMIZATION_API = "optimization-api";
        public const string OPTIMIZATION_API_SUCCESS = "optimization-api-success";
        public const string OPTIMIZATION_API_FAILED = "optimization-api-failed";
        /// <summary>
        /// The constant and its value differ here: this one is sent as "polling-api-response".
        /// </summary>
        public const string OPTIMIZATION_POLL_RESPONSE = "polling-api-response";
        public const string OPTIMIZATION_CANCELLED = "optimization-cancelled";
        public const string ACCESSCODE_DIALOG_SHOWN = "access-code-dialog-shown";
        public const string ACCOUNT_EXPIRED_DIALOG_SHOWN = "account-expired-dialog-shown";
        public const string GOOGLE_LOGIN_DIALOG_SHOWN = "google-login-dialog-shown";
        public const string LOGIN_DIALOG_SHOWN = "login-dialog-shown";
        public const string INSTRUCTIONS_DIALOG_SHOWN = "instructions-dialog-shown";
        public const string SWITCH_ORG_DIALOG_SHOWN = "switch-org-dialog-shown";
        public const string UPLOAD_DIALOG_SHOWN = "upload-dialog-shown";
        public const string SCENE_DIALOG_SHOWN = "scene-dialog-shown";
        /// <summary>
        /// ABOUT_US and HELP are sent as launch events, "almevo-launched" and "help-launched".
        /// </summary>
        public const string ABOUT_US = "almevo-launched";
        public const string HELP = "help-launched";
        /// <summary>
        /// OptimizeModelEventHandler sends these five events, with the completion and time events
        /// carrying "status" and "time-taken" properties.
        /// </summary>
        public const string UPLOAD_PROCESS_COMPLETE = "upload-process-completed";
        public const string OPTIMIZATION_TIME = "optimization-time";
        public const string WEBSOCKET_CONNECTION_REQUESTED = "websocket-connection-requested";
        public const string WEBSOCKET_ERROR = "websocket-error";
        public const string WEBSOCKET_CONNECTED = "websocket-connected";
        public const string UPLOADED_TRIGGERED = "upload-triggered";
        public const string EXPORT_FAILED = "export-failed";
        public const string ZIP_FAILED = "zipping-failed";
        public const string NATIVE_MODEL_EXPORT_STARTED = "native-model-upload-started";
        public const string NATIVE_MODEL_EXPORT_UPLOADED = "native-model-uploaded";
        public const string NATIVE_MODEL_EXPORT_FAILED = "native-model-upload-failed";
        public const string ACCOUNT_LIMIT_EXCEEDED = "account-limit-exceeded";

        /// <summary>
        /// The last three constants are keys in the property dictionary, not event names. They must
        /// not match a key AddUserProp adds, because Dictionary.Add throws on a duplicate key.
        /// </summary>
        public const string FILENAME = "filename";
        public const string PROJECT_ID = "project_id";

        public const string ORG_ID = "org_id";
    }
}
