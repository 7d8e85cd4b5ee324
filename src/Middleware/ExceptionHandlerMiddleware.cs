/*
 * Wraps the rest of the request pipeline so that an exception escaping later middleware or
 * controllers is logged and answered with a JSON ErrorModel whose HTTP status depends on the
 * exception's type. InvokeAsync logs the start, awaits the next delegate and, on failure, hands
 * over to HandleExceptionAsync, which asks GetStatusCode for the code and writes the serialized
 * model. If the response has already begun, the exception is rethrown instead, because status and
 * headers can no longer change. A debug "end" line is logged through finally whether the request
 * succeeded, was answered with an error or rethrew.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NorleZo.Common.Exceptions;
using NorleZo.Common.Logging;
using NorleZo.FiscalService.Base.Models.Api;
using NorleZo.Fiscalisation.Entities;
using NorleZo.Fiscalisation.Provider;

namespace NorleZo.FiscalService.Base.Middleware
{
    public class ExceptionHandlerMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<BasicLogger> _logger;

        public ExceptionHandlerMiddleware(RequestDelegate next, ILogger<BasicLogger> logger)
        {
            this._logger = logger;
            this._next = next;
        }

        public async Task InvokeAsync(HttpContext httpContext)
        {
            try
            {
                _logger.LogDebug($"Request [{httpContext.TraceIdentifier}]: start {httpContext.Request.Protocol} {httpContext.Request.Method} {httpContext.Request.Scheme}://{httpContext.Request.Host}{httpContext.Request.Path}{httpContext.Request.QueryString} ");
                await _next(httpContext);
                _logger.LogDebug($"Request [{httpContext.TraceIdentifier}]: successful");
            }
            catch (Exception ex)
            {
                // The error is logged first; once the response has started no error response can be written.
                _logger.LogError(ex, $"Request [{httpContext.TraceIdentifier}] error");
                // A bare throw keeps the original stack trace for outer handlers and the server.
                if (httpContext.Response.HasStarted) throw;
                await HandleExceptionAsync(httpContext, ex);
            }
            finally
            {
                _logger.LogDebug($"Request [{httpContext.TraceIdentifier}] end");
            }
        }

        private Task HandleExceptionAsync(HttpContext context, Exception exception)
        {
            var httpStatusCode = (int)this.GetStatusCode(exception);
            // The client receives the exception's own message text, not a generic one.
            var errorModel = JsonConvert.SerializeObject(new ErrorModel { StatusCode = httpStatusCode, Message = exception.Message });
            context.Response.ContentType = "application/json";
            // Status and content type are set before WriteAsync, since writing the body starts the
            // response and fixes its headers.
            context.Response.StatusCode = httpStatusCode;
            return context.Response.WriteAsync(errorModel);
        }

        /// <summary>
        /// Checks run top to bottom and the first match wins, and "is" also matches subclasses.
        /// Only the outer exception is tested, so an AggregateException wrapping a
        /// KeyNotFoundException still gives 500.
        /// </summary>
        private HttpStatusCode GetStatusCode(Exception ex)
        {
            // 400 Bad Request
            if (ex is InvalidOperationException ||
                ex is ClosingRequiredException)
            {
                // ObjectDisposedException derives from InvalidOperationException, so it also ends
                // up as 400.
                return HttpStatusCode.BadRequest;
            }

            // 402 Payment Required
            if (ex is LicenseException)
            {
                return HttpStatusCode.PaymentRequired;
            }

            // 403 Forbidden
            if (ex is SecurityException ||
                ex is AuthenticationException)
            {
                return HttpStatusCode.Forbidden;
            }

            // 404 Not Found
            if (ex is KeyNotFoundException ||
                ex is DirectoryNotFoundException ||
                ex is FileNotFoundException)
            {
                return HttpStatusCode.NotFound;
            }

            // 406 Not Acceptable
            if (ex is InvalidDataException ||
                ex is NotSupportedException)
            {
                return HttpStatusCode.NotAcceptable;
            }

            // 408 Request Timeout
            if (ex is TimeoutException)
            {
                return HttpStatusCode.RequestTimeout;
            }

            // 409 Conflict
            if (ex is DataException ||
                ex is FileAlreadyExistsException ||
                ex is AlreadyExistsException)
            {
                return HttpStatusCode.Conflict;
            }

            // 413 Request Entity Too Large
            if (ex is EntityTooLargeException)
            {
                return HttpStatusCode.RequestEntityTooLarge;
            }

            // 422 Unprocessable Entity
            if (ex is ArgumentNullException ||
                ex is ArgumentOutOfRangeException ||
                ex is ArgumentException ||
                ex is ValidationException)
            {
                // Every ArgumentException subclass lands here. For example, the
                // ArgumentNullException that BaseController throws for an empty client id becomes
                // 422.
                return HttpStatusCode.UnprocessableEntity;
            }

            // 424 Failed Dependency
            if (ex is CloudNotConnectedException)
            {
                return HttpStatusCode.FailedDependency;
            }

            // 501 Not Implemented
            if (ex is NotImplementedException)
            {
                return HttpStatusCode.NotImplemented;
            }

            // 500 Internal Server Error
            return HttpStatusCode.InternalServerError;
        }
    }
}
