/*
 * Request, response and error shapes. Each error builder returns a dictionary with the single key
 * errors, mapped to a one-element array whose entry holds code, status, title and detail; detail
 * falls back to the title when none is given. ServerErrorsModel fixes the status number, while
 * ErrorsModel adds an id and takes an HttpStatusCode.
 */
using System.Collections.Generic;
using System.Net;
using PowerExt;
using System.Net.Http.Formatting;
using System.Runtime.Serialization;

namespace PowerHttpServer.Models
{
    public class LoginViewModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class RequestModel
    {
        public Dictionary<string, Dictionary<string, string>> Data { get; set; }
    }

    public class ResponseModel : Dictionary<string, string>
    {
        public ResponseModel()
        {

        }
    }
    public class ServerErrorsModel : Dictionary<string, Dictionary<string, string>[]>
    {
        /// <summary>
        /// code and status are both the string "500".
        /// </summary>
        public static ServerErrorsModel NewError(string title, string detail = "")
        {
            ServerErrorsModel errors = new ServerErrorsModel();
            errors.Add("errors", new Dictionary<string, string>[1]);
            errors["errors"][0] = new Dictionary<string, string>();
            errors["errors"][0].Add("code", "500");
            errors["errors"][0].Add("status", "500");
            errors["errors"][0].Add("title", title);
            if (string.IsNullOrEmpty(detail))
                errors["errors"][0].Add("detail", title);
            else
                errors["errors"][0].Add("detail", detail);
            return errors;
        }

        public static ServerErrorsModel NewAuthError(string title, string detail = "")
        {
            ServerErrorsModel errors = new ServerErrorsModel();
            errors.Add("errors", new Dictionary<string, string>[1]);
            errors["errors"][0] = new Dictionary<string, string>();
            errors["errors"][0].Add("code", "401");
            errors["errors"][0].Add("status", "401");
            errors["errors"][0].Add("title", title);
            if (string.IsNullOrEmpty(detail))
                errors["errors"][0].Add("detail", title);
            else
                errors["errors"][0].Add("detail", detail);
            return errors;
        }

        /// <summary>
        /// Same shape as NewError, with code and status set to 400.
        /// </summary>
        public static ServerErrorsModel NewBadRequestError(string title, string detail = "")
        {
            ServerErrorsModel errors = NewError(title, detail);
            // The chained assignment sets status to "400" and then code to the same value,
            // overwriting the 500 that NewError wrote.
            errors["errors"][0]["code"] = errors["errors"][0]["status"] = "400";
            return errors;
        }
    }

    public class ErrorsModel : ServerErrorsModel
    {
        /// <summary>
        /// code holds the number and status the enum name, so the default gives code "400" and
        /// status "BadRequest". When called on ErrorsModel with two strings, this overload is
        /// chosen over the inherited one, so the first string becomes the id, not the title.
        /// </summary>
        public static ErrorsModel NewError(string id, string title, string detail = "", HttpStatusCode code = HttpStatusCode.BadRequest)
        {
            ErrorsModel errors = new ErrorsModel();
            errors.Add("errors", new Dictionary<string, string>[1]);
            errors["errors"][0] = new Dictionary<string, string>();
            errors["errors"][0].Add("id", id);
            errors["errors"][0].Add("code", ((int)code).ToString());
            errors["errors"][0].Add("status", code.ToString());
            errors["errors"][0].Add("title", title);
            if (string.IsNullOrEmpty(detail))
                errors["errors"][0].Add("detail", title);
            else
                errors["errors"][0].Add("detail", detail);
            return errors;
        }
    }
    /// <summary>
    /// Minimal id and name pair serialized as public fields, used as the base of GroupedEvents.
    /// </summary>
    [DataContract]
    public class IdNameModel
    {
        [DataMember]
        public int id;
        [DataMember]
        public string name;
    }
}
