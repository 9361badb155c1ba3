/*
 * Writes each exception thrown from an MVC action to LogService as one Error entry under System.
 * Newlines and semicolons in the message and stack trace become spaces, and a null stack trace
 * adds nothing.
 */
using FreeFront.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace FreeFront.Filters;

public class ExceptionFilter: IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        string exceptionText = context.Exception.Message.Replace('\n', ' ').Replace(';', ' ');
        string stackTrace = context.Exception.StackTrace?.Replace('\n', ' ').Replace(';', ' ');
        
        LogService.Add("Ошибка: " + exceptionText + ", StackTrace: " + stackTrace, LogType.Error, "System");
    }
}
