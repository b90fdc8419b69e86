/*
 * Implements the command-reply interface by only logging each reply or error at information level,
 * tagged with the request description given at construction.
 */
using Microsoft.Extensions.Logging;

namespace Galvotra;

public class NullBouncer : ICmdBouncer
{
   public NullBouncer(string req, ILogger logger)
   {
      this.RequestDesc = req;
      this.logger = logger;
   }

   private readonly ILogger logger;
   public string RequestDesc { get; }
   public void Reply<T>(T replyData, short progress = 100)
   {
      this.logger.LogInformation("replying to '{req}' with '{data}' after progress={p}", RequestDesc,replyData, progress);
   }

   public void ReplyError(string message)
   {
      // Errors use the information level too, not the error level.
      this.logger.LogInformation("replying error '{err}' to request '{req}'", message, RequestDesc);
   }
}
