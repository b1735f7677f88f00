/*
 * Exposes an HTTP API under api/scps for listing, reading, creating, updating, deleting, starting
 * and stopping SCP service records, and for checking credentials and listing workspaces against a
 * base URL. Each action builds a command object and sends it through MediatR, which returns a
 * ResponseInfo carrying either a Dto or an Error. HandleResponse turns a null Error into 200 with
 * the Dto; otherwise HandleBadRequest maps the error code to 404, 422, 409 or a default 400. Each
 * action catches exceptions thrown while sending and returns them as 400 with the exception
 * message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using MediatR;
using Microsoft.Extensions.Configuration;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.Scps.Commands;
using FentaTor.DicomAgent.Application.Scps.Dtos;

namespace FentaTor.DicomAgent.Web.Controllers
{
    [Route("api/scps")]
    public class ScpServiceController : ControllerBase
    {
        private readonly IMediator _mediator;

        /// <summary>
        /// Fallback used when configuration lacks the refresh interval key.
        /// </summary>
        private const int DEFAULT_REFRESH_INTERVAL = 10_000;

        private const string _configurationRefreshIntervalScpsKey = "RefreshInterval:Scps";
        
        private readonly int _refreshInterval;

        public ScpServiceController(IConfiguration configuration, IMediator mediator)
        {
            _mediator = mediator;
            // GetValue returns 10000 when "RefreshInterval:Scps" is absent; the value is read in
            // the constructor, so GetRefreshInterval returns whatever configuration held then.
            _refreshInterval = configuration.GetValue(_configurationRefreshIntervalScpsKey, DEFAULT_REFRESH_INTERVAL);
        }

        [HttpGet("validate-credentials")]
        public async Task<ActionResult> ValidateCredentials([FromQuery] string baseUrl, [FromQuery] string credentialsFilePath)
        {
            try
            {
                var response = await _mediator.Send(new ValidateCredentialsCommand { BaseUrl = baseUrl, CredentialsFilePath = credentialsFilePath });
                return HandleResponse(response);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Sends the same command as the query-only overload, but identifies the service by its
        /// route id; CredentialsFilePath is left unset.
        /// </summary>
        [HttpGet("{id:guid}/validate-credentials")]
        public async Task<ActionResult> ValidateCredentials([FromQuery] string baseUrl, [FromRoute] Guid id)
        {
            try
            {
                var response = await _mediator.Send(new ValidateCredentialsCommand { ScpServiceId = id, BaseUrl = baseUrl });
                return HandleResponse(response);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpGet]
        public async Task<ActionResult> GetAllScpServices(CancellationToken cancellationToken)
        {
            try
            {
                // This is the only action that passes the request's cancellation token on; if
                // cancellation makes Send throw, the catch turns it into a 400.
                var response = await _mediator.Send(new GetAllScpCommand(), cancellationToken);
                return HandleResponse(response);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpGet("{id:guid}")]
        public async Task<ActionResult> GetScpServiceById(Guid id)
        {
            try
            {
                var response = await _mediator.Send(new GetScpCommand { Id = id });
                return HandleResponse(response);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpGet("workspaces")]
        public async Task<ActionResult> GetAllWorkspaces([FromQuery] string baseUrl, [FromQuery] string credentialsFilePath)
        {
            try
            {
                var response = await _mediator.Send(new GetAllWorkspacesCommand { BaseUrl = baseUrl, CredentialsFilePath = credentialsFilePath } );
                return HandleResponse(response);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Route-id variant of the workspace lookup: ScpServiceId replaces the credentials file
        /// path from the other overload.
        /// </summary>
        [HttpGet("{id:guid}/workspaces")]
        public async Task<ActionResult> GetAllWorkspaces([FromQuery] string baseUrl, [FromRoute] Guid id)
        {
            try
            {
                var response = await _mediator.Send(new GetAllWorkspacesCommand { ScpServiceId = id, BaseUrl = baseUrl } );
                return HandleResponse(response);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpPost]
        public async Task<ActionResult> CreateScpService([FromBody] ScpServiceDto reqInfo)
        {
            try
            {
                var response = await _mediator.Send(new CreateScpCommand { ScpServiceDto = reqInfo });
                // Success here yields 201 instead of the 200 that HandleResponse would give.
                if (response.Error == null)
                {
                    // Location is the request path plus the new Id, e.g. a POST to /api/scps
                    // creating Id 3f2a… gives "/api/scps/3f2a…"; if Dto is not an ScpServiceDto,
                    // the cast throws and the catch returns 400.
                    return Created(string.Format("{0}/{1}", Request.Path, ((ScpServiceDto)response.Dto).Id), response.Dto);
                }
                return HandleBadRequest(response);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpDelete("{id:guid}")]
        public async Task<ActionResult> DeleteScpService(Guid id)
        {
            try
            {
                var response = await _mediator.Send(new DeleteScpCommand { Id = id });
                if (response.Error == null)
                {
                    // A successful delete answers 204 with no body, so it does not go through
                    // HandleResponse.
                    return NoContent();
                }
                return HandleBadRequest(response);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpPut("{id:guid}")]
        public async Task<ActionResult> UpdateScpService(Guid id, [FromBody] ScpServiceDto reqInfo)
        {
            try
            {
                var response = await _mediator.Send(new UpdateScpCommand { Id = id, ScpServiceDto = reqInfo });
                return HandleResponse(response);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }         
        }

        /// <summary>
        /// The attribute route combines with the controller prefix, giving PUT api/scps/start/{id}.
        /// </summary>
        [Route("start/{id:guid}")]
        [HttpPut]
        public async Task<ActionResult> StartScpService([FromRoute] Guid id)
        {
            try
            {
                var response = await _mediator.Send(new StartScpCommand { Id = id });
                return HandleResponse(response);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        
        /// <summary>
        /// Mirrors start: PUT api/scps/stop/{id}, with the same result mapping.
        /// </summary>
        [Route("stop/{id:guid}")]
        [HttpPut]
        public async Task<ActionResult> StopScpService([FromRoute] Guid id)
        {
            try
            {
                var response = await _mediator.Send(new StopScpCommand { Id = id });
                return HandleResponse(response);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpGet("refresh-interval")]
        public ActionResult GetRefreshInterval()
        {
            // The body is the bare integer, e.g. 10000 when no configuration value is set.
            return Ok(_refreshInterval);
        }

        /// <summary>
        /// Callers must pass a response whose Error is non-null, because ErrorCode is read without
        /// a check.
        /// </summary>
        private ActionResult HandleBadRequest(ResponseInfo response)
        {
            // Default for any error code not listed below, so unlisted codes stay 400.
            ActionResult result = BadRequest(response.Error);
            switch (response.Error.ErrorCode)
            {
                // Example: ScpStateNotFound becomes 404, PortNumberInvalid becomes 422 and
                // ScpStillRunning becomes 409.
                case Domain.Exceptions.ScpServiceExceptionCode.ScpStateNotFound:
                    result = NotFound(response.Error);
                    break;
                // Missing or malformed input data maps to 422.
                case Domain.Exceptions.ScpServiceExceptionCode.FilePathNotProvided:
                case Domain.Exceptions.ScpServiceExceptionCode.PortDataNotProvided:
                case Domain.Exceptions.ScpServiceExceptionCode.PortNumberInvalid:
                    result = UnprocessableEntity(response.Error);
                    break;
                // Problems with the current state of files, ports, credentials or the running
                // service map to 409.
                case Domain.Exceptions.ScpServiceExceptionCode.DirectoryNotAccessible:
                case Domain.Exceptions.ScpServiceExceptionCode.FileNotAccessible:
                case Domain.Exceptions.ScpServiceExceptionCode.PortNumberNotAvailable:
                case Domain.Exceptions.ScpServiceExceptionCode.FilePathAlreadyUsed:
                case Domain.Exceptions.ScpServiceExceptionCode.ConfigurationDataUnchanged:
                case Domain.Exceptions.ScpServiceExceptionCode.ScpStillRunning:
                case Domain.Exceptions.ScpServiceExceptionCode.FentaTorNotAccessible:
                case Domain.Exceptions.ScpServiceExceptionCode.CredentialsFileNotAccessible:
                case Domain.Exceptions.ScpServiceExceptionCode.CredentialsFileNotFound:
                    result = Conflict(response.Error);
                    break;
            }
            return result;
        }

        private ActionResult HandleResponse(ResponseInfo response)
        {
            // A null Error is the success signal; Dto is returned as is, even if it is null.
            if (response.Error == null)
            {
                return Ok(response.Dto);
            }
            return HandleBadRequest(response);
        }
    }
}
