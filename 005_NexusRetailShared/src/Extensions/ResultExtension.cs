/*
 * Turns a FluentResults result into an MVC status result with no body, judging only the first
 * success or the first error.
 */
using FluentResults;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nexus.Retail.Shared.Results;

namespace Nexus.Retail.Shared.Extensions
{
    public static class ResultExtension
    {
        public static ActionResult ToActionResult(this IResultBase result)
        {
            if (result.IsSuccess)
            {
                var success = result.Successes.FirstOrDefault();
                // Only a CreatedSuccess in first place gives 201; any other success, or none,
                // gives 200.
                if (success is CreatedSuccess)
                {
                    return new StatusCodeResult(StatusCodes.Status201Created);
                }

                return new OkResult();
            }

            var error = result.Errors.FirstOrDefault();

            // Type patterns also match subclasses. An error of any other type maps to 400 Bad
            // Request.
            return error switch
            {
                NotFoundError => new NotFoundResult(),
                UnauthorizedError => new UnauthorizedResult(),
                ForbiddenError => new StatusCodeResult(StatusCodes.Status403Forbidden),
                ConflictError => new ConflictResult(),
                TooManyRequestsError => new StatusCodeResult(StatusCodes.Status429TooManyRequests),
                ServerError => new StatusCodeResult(StatusCodes.Status500InternalServerError),
                _ => new BadRequestResult()
            };
        }
    }
}
