using Microsoft.AspNetCore.Builder;

namespace NorleZo.FiscalService.Base.Middleware
{
    /// <summary>
    /// Registers the exception middleware. Call it early in the pipeline so it wraps every
    /// component added after it.
    /// </summary>
    public static class GlobalExceptionHandler
    {
        public static IApplicationBuilder ConfigureGlobalExceptionHandler(this IApplicationBuilder app)
        {
            app.UseMiddleware<ExceptionHandlerMiddleware>();
            return app;
        }
    }
}
