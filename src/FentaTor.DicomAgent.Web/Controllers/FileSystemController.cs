/*
 * Exposes one GET endpoint that passes the route's type and catch-all path to a mediator command.
 * It turns the returned ResponseInfo into 200 with its Dto or 400 with its Error.
 */
using System;
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.FileSystem.Commands;

namespace FentaTor.DicomAgent.Web.Controllers
{
  [Route("api/fs/{type}/{*fullPath}")]
  public class FileSystemController : Controller
  {
    private const string EmptyString = "";
    private readonly IMediator _mediator;

    public FileSystemController(IMediator mediator)
    {
      _mediator = mediator;
    }

    [HttpGet]
    public async Task<ActionResult> GetFiles([FromRoute] string type = EmptyString, string fullPath = EmptyString)
    {
      try
      {
        ResponseInfo response = await _mediator.Send(new GetFilesCommand
        {
          Path = fullPath,
          Type = type
        });

        // A non-null Error wins even when a Dto is also set.
        return response.Error != null ? (ActionResult)BadRequest(response.Error) : Ok(response.Dto);
      }
      catch (Exception e)
      {
        // Any exception from the mediator pipeline also becomes 400, carrying only its message.
        return BadRequest(e.Message);
      }
    }
  }
}
