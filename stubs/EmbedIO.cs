// Stand-in for the EmbedIO web server, which no registry here serves: only the members that
// Program.cs calls, on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using EmbedIO.Actions;
using EmbedIO.Routing;
using EmbedIO.WebApi;

namespace EmbedIO {
    public enum HttpListenerMode { EmbedIO }
    public enum HttpVerbs { Any, Get }
    public enum WebServerState { Listening }

    public class WebServerStateChangedEventArgs : EventArgs { public WebServerState NewState { get; set; } }

    public class WebServerOptions {
        internal HttpListener Listener = new HttpListener();
        public WebServerOptions WithUrlPrefix(string urlPrefix) { Listener.Prefixes.Add(urlPrefix); return this; }
        /// <summary>
        /// The mode is ignored in this stub, which always serves through System.Net.HttpListener,
        /// whereas EmbedIO picks its own listener or Microsoft's by this mode.
        /// </summary>
        public WebServerOptions WithMode(HttpListenerMode mode) => this;
    }

    public static class HttpContextExtensions {
        public static Task SendStringAsync(this HttpListenerContext ctx, string content, string contentType, Encoding encoding) {
            ctx.Response.ContentType = contentType;
            var body = encoding.GetBytes(content);
            return ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
        }
    }

    public class WebServer {
        readonly WebServerOptions options = new WebServerOptions();
        readonly List<ActionModule> modules = new List<ActionModule>();
        public event EventHandler<WebServerStateChangedEventArgs> StateChanged;

        public WebServer(Action<WebServerOptions> configure) { configure(options); }

        /// <summary>
        /// This stub adds no session manager, unlike EmbedIO, which registers one here.
        /// </summary>
        public WebServer WithLocalSessionManager() => this;

        public WebServer WithWebApi(string baseRoute, Action<WebApiModule> configure) {
            var module = new WebApiModule(baseRoute);
            configure(module);
            return WithModule(module);
        }

        public WebServer WithModule(ActionModule module) { modules.Add(module); return this; }

        // Modules answer in the order they were added.
        public async Task RunAsync() {
            options.Listener.Start();
            StateChanged?.Invoke(this, new WebServerStateChangedEventArgs { NewState = WebServerState.Listening });
            while (true) {
                var ctx = await options.Listener.GetContextAsync();
                try {
                    if (!modules.Any(m => m.Handle(ctx))) ctx.Response.StatusCode = 404;
                } catch (Exception) {
                    ctx.Response.StatusCode = 500;
                }
                ctx.Response.Close();
            }
        }
    }
}

namespace EmbedIO.Actions {
    public class ActionModule {
        readonly string baseRoute;
        readonly HttpVerbs verb;
        readonly Func<HttpListenerContext, Task> handler;

        public ActionModule(string baseRoute, HttpVerbs verb, Func<HttpListenerContext, Task> handler) {
            this.baseRoute = baseRoute.TrimEnd('/');
            this.verb = verb;
            this.handler = handler;
        }

        // Whether the request is under the base route and answered.
        internal bool Handle(HttpListenerContext ctx) {
            var path = ctx.Request.Url.AbsolutePath;
            return (path + "/").StartsWith(baseRoute + "/") && Handle(ctx, "/" + path.Substring(baseRoute.Length).TrimStart('/'));
        }

        protected virtual bool Handle(HttpListenerContext ctx, string path) {
            if (!Matches(verb, ctx)) return false;
            handler(ctx).Wait();
            return true;
        }

        protected static bool Matches(HttpVerbs verb, HttpListenerContext ctx) => verb == HttpVerbs.Any || verb.ToString().ToUpper() == ctx.Request.HttpMethod;
    }
}

namespace EmbedIO.Routing {
    public class RouteAttribute : Attribute {
        public RouteAttribute(HttpVerbs verb, string route) { Verb = verb; Route = route; }
        public HttpVerbs Verb { get; }
        public string Route { get; }
    }
}

namespace EmbedIO.WebApi {
    public abstract class WebApiController {
        public HttpListenerContext HttpContext { get; internal set; }
    }

    public class QueryFieldAttribute : Attribute { }

    public class WebApiModule : ActionModule {
        readonly List<Type> controllers = new List<Type>();
        public WebApiModule(string baseRoute) : base(baseRoute, HttpVerbs.Any, null) { }

        public WebApiModule WithController<T>() where T : WebApiController, new() { controllers.Add(typeof(T)); return this; }

        // Calls the method whose route fits on a new controller, with the query fields it names.
        protected override bool Handle(HttpListenerContext ctx, string path) {
            var method = controllers.SelectMany(t => t.GetMethods()).FirstOrDefault(m =>
                m.GetCustomAttributes<RouteAttribute>().Any(r => r.Route == path && Matches(r.Verb, ctx)));
            if (method == null) return false;
            var controller = (WebApiController)Activator.CreateInstance(method.ReflectedType);
            controller.HttpContext = ctx;
            // Every parameter is filled from the query string by its name, whether or not it
            // carries QueryField, and the method's return value is dropped, whereas EmbedIO
            // serializes returned data into the response.
            method.Invoke(controller, method.GetParameters().Select(p => ctx.Request.QueryString[p.Name]).ToArray());
            return true;
        }
    }
}
