// Stand-in for Nancy 1.x and Nancy.Hosting.Self, which no registry here serves: only the members that src/ calls,
// serving the modules' GET routes on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy {
	public class Request {
		public NameValueCollection Query;
	}

	public class NancyModule {
		public readonly RouteBuilder Get;
		public Request Request;

		public NancyModule(string modulePath) {
			Get = new RouteBuilder(modulePath.TrimEnd('/'));
		}
	}

	public class RouteBuilder : Dictionary<string, Func<dynamic, CancellationToken, Task<dynamic>>> {
		private readonly string modulePath;

		public RouteBuilder(string modulePath) {
			this.modulePath = modulePath;
		}

		public Func<dynamic, CancellationToken, Task<dynamic>> this[string path, bool runAsync] {
			set { this[modulePath + path] = value; }
		}
	}

	public class DefaultNancyBootstrapper {
		public readonly List<Type> moduleTypes = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => {
			try {
				return a.GetTypes();
			} catch (ReflectionTypeLoadException) {
				return Type.EmptyTypes;
			}
		}).Where(t => t.IsSubclassOf(typeof(NancyModule)) && !t.IsAbstract).ToList();
	}
}

namespace Nancy.Owin { }
namespace Nancy.Responses { }

namespace Nancy.Hosting.Self {
	public class UrlReservations {
		public bool CreateAutomatically;
	}

	public class HostConfiguration {
		public UrlReservations UrlReservations;
	}

	public class NancyHost : IDisposable {
		private readonly HttpListener listener = new HttpListener();
		private readonly DefaultNancyBootstrapper bootstrapper;

		/// <summary>
		/// The configuration is ignored, so no URL reservation is made, unlike Nancy.Hosting.Self,
		/// which can create one when UrlReservations.CreateAutomatically is set.
		/// </summary>
		public NancyHost(Uri baseUri, DefaultNancyBootstrapper bootstrapper, HostConfiguration configuration) {
			listener.Prefixes.Add(baseUri.ToString());
			this.bootstrapper = bootstrapper;
		}

		public void Start() {
			listener.Start();
			new Thread(() => {
				try {
					while (true) {
						HttpListenerContext context = listener.GetContext();
						ThreadPool.QueueUserWorkItem(_ => Handle(context));
					}
				} catch (Exception) {
				}
			}) { IsBackground = true }.Start();
		}

		private void Handle(HttpListenerContext context) {
			int statusCode = 404;
			string text = "";
			try {
				foreach (Type type in bootstrapper.moduleTypes) {
					NancyModule module = (NancyModule)Activator.CreateInstance(type);
					Func<dynamic, CancellationToken, Task<dynamic>> route;
					if (context.Request.HttpMethod == "GET" && module.Get.TryGetValue(context.Request.Url.AbsolutePath, out route)) {
						module.Request = new Request { Query = context.Request.QueryString };
						// The route gets null for its parameters, while Nancy passes a dynamic
						// dictionary of captured segments. Paths are matched literally, so Nancy
						// patterns such as {id} never match.
						object result = route(null, CancellationToken.None).GetAwaiter().GetResult();
						text = result.ToString();
						statusCode = 200;
						break;
					}
				}
			} catch (Exception e) {
				statusCode = 500;
				text = e.ToString();
			}
			byte[] body = Encoding.UTF8.GetBytes(text);
			context.Response.StatusCode = statusCode;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}

		public void Dispose() {
			listener.Close();
		}
	}
}
