/*
 * Supplies the Serilog output template used by the logging services: one object expression that
 * maps each output field name to a log event property.
 */
using Brostech.Logging.Services.Abstractions;

namespace DorleTor.Logging.Services;

public class DorleTorSerilogTemplateService : ISerilogTemplateService
{
	public string GetTemplate()
	{
		// In the template, @t, @m and @x are the event timestamp, rendered message and exception.
		// Names containing dots or dashes are quoted, @version is always 2, and the trailing
		// newline ends each record.
		return "{ {@timestamp: @t,logger_name: SourceContext,mc_message: @m,mc_time: RequestStartTime,mc_request_payload: RequestPayload,mc_request_payload_size: RequestContentLength,mc_payload_response: ResponsePayload,mc_payload_response_size:ResponseContentLength,mc_request_header: RequestHeaders,mc_x_client_ip: RequestIp,mc_host: RequestHost,mc_path: RequestPath,mc_query_params: RequestQueryString,mc_method: RequestMethod,mc_x_forwarded_host: DorleTorForwardedHost,mc_x_forwarded_prefix: DorleTorForwardedPrefix,'mc_content-type': RequestContentType,'mc-src-system': DorleTorSourceSystem,mc_user_agent: RequestUserAgent,mc_log_level: DorleTorLogLevel,application_name: ApplicationName,mc_duration: ResponseDuration,mc_http_status_code: ResponseStatusCode,mc_app_code: ResponseAppCode,'trace.id': TraceId,'parent.id': ParentId,'transaction.id': TransactionId,mc_type: LogType,mc_original_path: RequestOriginalPath,mc_original_host: DorleTorOriginalHost,mc_x_original_forwarded_for: DorleTorOriginalForwardedFor,mc_username: DorleTorUsername,exception: @x,@version: 2} }\n";
	}
}
