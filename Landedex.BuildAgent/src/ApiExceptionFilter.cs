/*
 * Turns an exception from any Web API action into an error response: ArgumentException and its
 * subclasses give 400, and everything else gives 500. When the request's Accept header lists
 * text/html, the error body is serialized to JSON and sent with status 200 instead. The exception
 * is traced as a warning either way.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http.Filters;

namespace Landedex.BuildAgent
{
    public class ApiExceptionFilter : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext context)
        {
            HttpResponseMessage responseMessage = null;

            if (context.Exception is ArgumentException)
            {
                responseMessage = context.Request.CreateErrorResponse(HttpStatusCode.BadRequest, context.Exception.Message, context.Exception);
            }
            else
            {
                responseMessage = context.Request.CreateErrorResponse(HttpStatusCode.InternalServerError, context.Exception.Message, context.Exception);
            }

            if (context.Request.Headers.Accept.Contains(new MediaTypeWithQualityHeaderValue("text/html")))
            {
                // The error response holds its error object in ObjectContent, and that object is
                // reused so the JSON carries the same fields.
                var value = ((ObjectContent)responseMessage.Content).Value;
                var json = JsonUtility.Serialize(value);

                context.Response = new HttpResponseMessage
                {
                    StatusCode = HttpStatusCode.OK,
                    Content = new StringContent(json)
                };
            }
            else
            {
                context.Response = responseMessage;
            }

            Trace.TraceWarning("Build Worker API error ({0} {1}): {2}", context.Request.Method.Method, context.Request.RequestUri, context.Exception);
        }
    }
}
