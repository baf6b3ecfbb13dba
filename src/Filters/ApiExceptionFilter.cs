using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using Westwind.Utilities;

namespace LeadTracker.Filters
{
    public class ApiExceptionFilter : ExceptionFilterAttribute
    {
        private ILogger<ApiExceptionFilter> _logger;

        public ApiExceptionFilter(ILogger<ApiExceptionFilter> logger)
        {
            _logger = logger;
        }

        public override void OnException(ExceptionContext context)
        {
            ApiError apiError = null;
            var apiException = context.Exception as ApiException;
            if (apiException != null)
            {
                // handle explicit 'known' API errors
                context.Exception = null;
                apiError = new ApiError(apiException.Message)
                {
                    Errors = apiException.Errors
                };
                context.HttpContext.Response.StatusCode = apiException.StatusCode;

            }
            else if (context.Exception is UnauthorizedAccessException)
            {
                apiError = new ApiError("Unauthorized Access");
                context.HttpContext.Response.StatusCode = 401;
            }
            else
            {
                // Unhandled errors
                string msg = "An unhandled error occurred.";
                string stack = null;
#if DEBUG
                msg += " " + context.Exception.GetBaseException().Message;
                stack = context.Exception.StackTrace;
#endif
                apiError = new ApiError(msg)
                {
                    Detail = stack
                };
                context.HttpContext.Response.StatusCode = 500;

                // handle logging here
                _logger.LogError(0, context.Exception, msg);
            }

            // always return a JSON result
            context.Result = new JsonResult(apiError);
            base.OnException(context);
        }

        public class ApiException : Exception
        {
            public int StatusCode { get; set; }

            public ValidationErrorCollection Errors { get; set; }

            public ApiException(string message, int statusCode = 500, ValidationErrorCollection errors = null) : base(message)
            {
                StatusCode = statusCode;
                Errors = errors;
            }

            public ApiException(Exception ex, int statusCode = 500) : base(ex.Message)
            {
                StatusCode = statusCode;
            }
        }

        public class ApiError
        {
            public string Message { get; set; }
            public bool IsError { get; set; }
            public string Detail { get; set; }
            public ValidationErrorCollection Errors { get; set; }


            /// <summary>
            /// Simple constructor
            /// </summary>
            /// <param name="message">message string</param>
            public ApiError(string message)
            {
                Message = message;
                IsError = true;
            }

            public ApiError(ModelStateDictionary modelState)
            {
                IsError = true;
                if (modelState != null && modelState.Any(m => m.Value.Errors.Count > 0))
                    Message = "Please correct the specified errors and try again.";
            }
        }
    }
}
