/*
 * Supplies the expression template that formats each event as one JSON object per line and maps
 * log event properties to the output field names.
 */
namespace Norrabex.Serilog.Services;

internal class SerilogTemplateService : Abstractions.ISerilogTemplateService {
    public string GetTemplate() {
        // Built-in names supply the timestamp, rendered message and exception. Dotted field names
        // are quoted, the version is fixed at 1, and the trailing newline separates events.
        return "{ {@timestamp: @t,logger_name: SourceContext,message: @m,time: RequestStartTime,request_payload: RequestPayload,request_payload_size: RequestContentLength,payload_response: ResponsePayload,payload_response_size:ResponseContentLength,response_content_type: ResponseContentType,request_header: RequestHeaders,x_client_ip: RequestIp,host: RequestHost,path: RequestPath,query_params: RequestQueryString,method: RequestMethod,x_forwarded_host: ForwardedHost,x_forwarded_prefix: ForwardedPrefix,content_type: RequestContentType,src_system: SourceSystem,user_agent: RequestUserAgent,log_level: LogLevel,application_name: ApplicationName,duration: ResponseDuration,http_status_code: ResponseStatusCode,app_code: ResponseAppCode,'trace.id': TraceId,'parent.id': ParentId,'transaction.id': TransactionId,type: LogType,original_path: RequestOriginalPath,original_host: OriginalHost,x_original_forwarded_for: OriginalForwardedFor,username: Username,exception: @x,@version: 1} }\n";
    }
}
