// Sustituto sencillo de WebView2 de Microsoft (el motor de Edge), que solo corre en
// Windows: aquí no hay navegador. Tiene solo lo que usa src/Ventana.cs y hace con ello
// lo que haría el motor: navega, pide los archivos por WebResourceRequested y toma el
// título del documento. No ejecuta JavaScript: guarda los objetos del host y los
// scripts en listas públicas. Lo que haría una página entra por los miembros en
// español de CoreWebView2 (Pedir, AbrirVentanaNueva, PedirPermiso…), que lanzan los
// mismos eventos que el motor.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
	public enum CoreWebView2WebResourceContext { All }
	public enum CoreWebView2PermissionKind { Microphone, Camera }
	public enum CoreWebView2PermissionState { Default, Allow, Deny }
	public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

	public class WebView2RuntimeNotFoundException : Exception {
	}

	public class CoreWebView2EnvironmentOptions {
		public readonly string Argumentos;
		public CoreWebView2EnvironmentOptions(string argumentos) {
			Argumentos = argumentos;
		}
	}

	public class CoreWebView2Environment {
		public readonly CoreWebView2EnvironmentOptions Opciones;
		CoreWebView2Environment(CoreWebView2EnvironmentOptions opciones) {
			Opciones = opciones;
		}
		// Como el motor, crea la carpeta de datos; si no puede, el error llega al llamador.
		public static Task<CoreWebView2Environment> CreateAsync(string carpetaDelNavegador, string carpetaDeDatos, CoreWebView2EnvironmentOptions opciones) {
			Directory.CreateDirectory(carpetaDeDatos);
			return Task.FromResult(new CoreWebView2Environment(opciones));
		}
		public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
			return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
		}
	}

	public class CoreWebView2WebResourceRequest {
		public string Uri { get; internal set; }
	}
	public class CoreWebView2WebResourceResponse {
		public Stream Content { get; internal set; }
		public int StatusCode { get; internal set; }
		public string ReasonPhrase { get; internal set; }
		public string Headers { get; internal set; }
	}
	public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
		public CoreWebView2WebResourceRequest Request { get; internal set; }
		public CoreWebView2WebResourceResponse Response { get; set; }
	}
	public class CoreWebView2NavigationStartingEventArgs : EventArgs {
		public string Uri { get; internal set; }
		public bool Cancel { get; set; }
	}
	public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
		public string Uri { get; internal set; }
		public bool Handled { get; set; }
	}
	public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
		public CoreWebView2PermissionKind PermissionKind { get; internal set; }
		public string Uri { get; internal set; }
		public CoreWebView2PermissionState State { get; set; }
	}
	public class CoreWebView2ContextMenuTarget {
		public bool IsEditable { get; internal set; }
		public bool HasSelection { get; internal set; }
	}
	public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs {
		public CoreWebView2ContextMenuTarget ContextMenuTarget { get; internal set; }
		public bool Handled { get; set; }
	}

	public class CoreWebView2Deferral {
		readonly Action alCompletar;
		internal CoreWebView2Deferral(Action alCompletar) {
			this.alCompletar = alCompletar;
		}
		public void Complete() {
			alCompletar();
		}
	}
	public class CoreWebView2DownloadOperation {
		public CoreWebView2DownloadState State { get; private set; }
		public event EventHandler<object> StateChanged;
		internal void Cambiar(CoreWebView2DownloadState estado) {
			State = estado;
			if (StateChanged != null) {
				StateChanged(this, null);
			}
		}
	}
	public class CoreWebView2DownloadStartingEventArgs : EventArgs {
		internal Action continuar;
		internal bool aplazada;
		public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
		public string ResultFilePath { get; set; }
		public bool Handled { get; set; }
		public bool Cancel { get; set; }
		// La descarga sigue cuando se completa el aplazamiento.
		public CoreWebView2Deferral GetDeferral() {
			aplazada = true;
			return new CoreWebView2Deferral(continuar);
		}
	}

	public class CoreWebView2Settings {
		public bool AreDevToolsEnabled { get; set; }
		public bool IsStatusBarEnabled { get; set; }
		public bool IsPasswordAutosaveEnabled { get; set; }
		public bool IsGeneralAutofillEnabled { get; set; }
		public string UserAgent { get; set; }
	}

	public class CoreWebView2 {
		readonly Control control;
		readonly List<Regex> filtros = new List<Regex>();
		// Lo que el motor daría a los scripts de la página, que aquí no corren.
		public readonly Dictionary<string, object> ObjetosDelHost = new Dictionary<string, object>();
		public readonly List<string> ScriptsDeDocumento = new List<string>();
		public readonly List<string> ScriptsEjecutados = new List<string>();

		internal CoreWebView2(Control control) {
			this.control = control;
			// The user agent is a fixed string here; in the real engine it defaults to the
			// browser's own user agent string.
			Settings = new CoreWebView2Settings { AreDevToolsEnabled = true, IsStatusBarEnabled = true,
				IsPasswordAutosaveEnabled = true, IsGeneralAutofillEnabled = true, UserAgent = "Mozilla/5.0 (sustituto de WebView2)" };
		}
		public CoreWebView2Settings Settings { get; private set; }
		public string DocumentTitle { get; private set; }
		public string Source { get; private set; }
		public bool ContainsFullScreenElement { get; private set; }

		public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
		public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
		public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
		public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
		public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
		public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
		public event EventHandler<object> DocumentTitleChanged;
		public event EventHandler<object> ContainsFullScreenElementChanged;

		void Lanzar<T>(EventHandler<T> evento, T argumentos) {
			if (evento != null) {
				evento(this, argumentos);
			}
		}

		public void AddHostObjectToScript(string name, object rawObject) {
			ObjetosDelHost[name] = rawObject;
		}
		public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
			ScriptsDeDocumento.Add(javaScript);
			return Task.FromResult(ScriptsDeDocumento.Count.ToString());
		}
		public Task<string> ExecuteScriptAsync(string javaScript) {
			ScriptsEjecutados.Add(javaScript);
			// Nothing runs, so the result is always the JSON text null; the real engine runs the
			// script and returns its result serialized as JSON.
			return Task.FromResult("null");
		}
		// El filtro es una dirección en la que * vale por cualquier texto.
		public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) {
			// resourceContext is ignored, so every filter matches every kind of resource; the real
			// engine also filters by context. Only * is treated as a wildcard.
			filtros.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$"));
		}

		/// <summary>
		/// Here navigation runs synchronously on the caller's thread, and content comes only
		/// through WebResourceRequested. An address with no filter or no response loads as an empty
		/// page, where the real engine would fetch it from the network.
		/// </summary>
		public void Navigate(string uri) {
			CoreWebView2NavigationStartingEventArgs inicio = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
			Lanzar(NavigationStarting, inicio);
			if (inicio.Cancel) {
				return;
			}
			Source = uri;
			CoreWebView2WebResourceResponse respuesta = Pedir(uri);
			string html = respuesta != null && respuesta.Content != null ? new StreamReader(respuesta.Content).ReadToEnd() : "";
			// Sin <title>, el motor toma la dirección sin https:// como título.
			string titulo = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value.Trim();
			if (titulo.Length == 0) {
				titulo = Regex.Replace(uri, "^https://", "");
			}
			if (titulo != DocumentTitle) {
				DocumentTitle = titulo;
				Lanzar(DocumentTitleChanged, null);
			}
			control.Invalidate();
		}

		// La página pide una dirección (fetch); sin filtro que la cubra no hay respuesta.
		public CoreWebView2WebResourceResponse Pedir(string uri) {
			if (!filtros.Any(f => f.IsMatch(uri))) {
				return null;
			}
			CoreWebView2WebResourceRequestedEventArgs e = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
			Lanzar(WebResourceRequested, e);
			return e.Response;
		}
		// Un enlace con target=_blank; devuelve si la ventana se hizo cargo.
		public bool AbrirVentanaNueva(string uri) {
			CoreWebView2NewWindowRequestedEventArgs e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
			Lanzar(NewWindowRequested, e);
			return e.Handled;
		}
		public CoreWebView2PermissionState PedirPermiso(CoreWebView2PermissionKind tipo, string uri) {
			CoreWebView2PermissionRequestedEventArgs e = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = tipo, Uri = uri };
			Lanzar(PermissionRequested, e);
			return e.State;
		}
		// Devuelve si el menú del clic derecho se muestra.
		public bool MostrarMenuContextual(bool editable, bool conSeleccion) {
			CoreWebView2ContextMenuRequestedEventArgs e = new CoreWebView2ContextMenuRequestedEventArgs {
				ContextMenuTarget = new CoreWebView2ContextMenuTarget { IsEditable = editable, HasSelection = conSeleccion } };
			Lanzar(ContextMenuRequested, e);
			return !e.Handled;
		}
		public void CambiarPantallaCompleta(bool activa) {
			if (activa != ContainsFullScreenElement) {
				ContainsFullScreenElement = activa;
				Lanzar(ContainsFullScreenElementChanged, null);
			}
		}
		// Descarga a la carpeta Downloads del usuario, o a donde diga DownloadStarting.
		public void Descargar(string uri) {
			CoreWebView2DownloadStartingEventArgs e = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = new CoreWebView2DownloadOperation(),
				ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", Path.GetFileName(new Uri(uri).AbsolutePath)) };
			e.continuar = delegate {
				if (!e.Cancel) {
					Guardar(uri, e.ResultFilePath, e.DownloadOperation);
				}
			};
			Lanzar(DownloadStarting, e);
			if (!e.aplazada) {
				e.continuar();
			}
		}
		void Guardar(string uri, string destino, CoreWebView2DownloadOperation operacion) {
			try {
				CoreWebView2WebResourceResponse respuesta = Pedir(uri);
				if (respuesta.StatusCode != 200) {
					throw new IOException(respuesta.ReasonPhrase);
				}
				using (FileStream archivo = File.Create(destino)) {
					respuesta.Content.CopyTo(archivo);
				}
				operacion.Cambiar(CoreWebView2DownloadState.Completed);
			} catch (Exception) {
				operacion.Cambiar(CoreWebView2DownloadState.Interrupted);
			}
		}
	}
}

namespace Microsoft.Web.WebView2.WinForms {
	// Muestra el título y la dirección del documento cargado.
	public class WebView2 : Control {
		public CoreWebView2 CoreWebView2 { get; private set; }
		public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

		/// <summary>
		/// The environment argument is ignored, and repeated calls keep the first CoreWebView2; the
		/// real control starts its browser process from that environment.
		/// </summary>
		public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
			if (CoreWebView2 == null) {
				CoreWebView2 = new CoreWebView2(this);
			}
			return Task.FromResult(0);
		}
		protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);
			if (CoreWebView2 != null) {
				e.Graphics.DrawString(CoreWebView2.DocumentTitle + "\n" + CoreWebView2.Source, Font, Brushes.White, 12, 12);
			}
		}
	}
}
