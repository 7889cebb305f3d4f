using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LaViste {
	// La ventana de la aplicación: un formulario con el navegador WebView2 a pantalla
	// completa. Los archivos se cargan desde la carpeta del programa en
	// https://app.laviste.example/, y el puente nativo se inyecta en cada documento.
	class Ventana : Form {
		const string Host = "app.laviste.example";
		readonly bool prueba;
		readonly WebView2 web;
		CoreWebView2Environment entorno;
		bool pantallaCompleta;
		FormBorderStyle bordePrevio;
		FormWindowState estadoPrevio;
		Rectangle limitesPrevios;
		static readonly Color Fondo = Color.FromArgb(10, 13, 11);

		// Tipos de contenido de cada archivo del programa.
		static readonly Dictionary<string, string> Tipos = new Dictionary<string, string> {
			{ "html", "text/html; charset=utf-8" },      { "js", "text/javascript; charset=utf-8" },
			{ "mjs", "text/javascript; charset=utf-8" }, { "css", "text/css; charset=utf-8" },
			{ "json", "application/json; charset=utf-8" }, { "webmanifest", "application/manifest+json" },
			{ "svg", "image/svg+xml" },                  { "png", "image/png" },
			{ "jpg", "image/jpeg" },                     { "jpeg", "image/jpeg" },
			{ "webp", "image/webp" },                    { "ico", "image/x-icon" },
			{ "woff2", "font/woff2" },                   { "woff", "font/woff" },
			{ "ttf", "font/ttf" },                       { "txt", "text/plain; charset=utf-8" },
			{ "mp4", "video/mp4" },                      { "webm", "video/webm" }
		};
		// Clasificación para sugerir la carpeta en el diálogo de guardar descargas.
		static readonly string[] DeVideo = { "mp4", "webm", "mov", "mkv" };
		static readonly string[] DeImagen = { "jpg", "jpeg", "png", "webp" };

		// La prueba WindowsControl necesita un formulario visible, pero sin robar foco.
		protected override bool ShowWithoutActivation { get { return prueba; } }

		// En la ventana real recuerda posición y tamaño entre aperturas; en las pruebas
		// abre siempre igual y lejos de la pantalla.
		public Ventana(bool prueba) {
			this.prueba = prueba;
			// El título incluye la versión instalada; la página lo actualiza con el
			// título de su documento.
			Text = NombreConVersion;
			Icon = Programa.Icono();
			BackColor = Fondo;
			StartPosition = FormStartPosition.Manual;
			Geometria.Restaurar(this, prueba);
			web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Fondo };
			Controls.Add(web);
			Load += async (s, e) => await Iniciar();
			FormClosing += delegate(object s, FormClosingEventArgs e) {
				if (!prueba) {
					// En pantalla completa conviene guardar el tamaño y el estado a los que se volverá.
					Rectangle limites = pantallaCompleta ? limitesPrevios
						: WindowState == FormWindowState.Normal
							? Bounds : RestoreBounds;
					Geometria.Guardar(limites, pantallaCompleta ? estadoPrevio : WindowState);
				}
			};
		}
		// El nombre del programa seguido de la versión instalada.
		static string NombreConVersion { get { return "LaViste " + Programa.Version; } }
		static string TituloDeVentana(string titulo) {
			// A title that starts with the host name, or is just the bare app name, is shown as
			// the name with the version.
			if (string.IsNullOrWhiteSpace(titulo) || titulo.StartsWith(Host) || titulo.Trim() == "LaViste") {
				return NombreConVersion;
			}
			int indice = titulo.IndexOf("LaViste", StringComparison.Ordinal);
			if (indice >= 0) {
				// The first "LaViste" in the document title is replaced by the name with the
				// version. For example, "X — LaViste" becomes "X — " followed by NombreConVersion.
				return titulo.Substring(0, indice) + NombreConVersion + titulo.Substring(indice + "LaViste".Length);
			}
			return titulo + " · " + NombreConVersion;
		}

		// Lee un recurso de texto incrustado en el programa.
		static string Recurso(string nombre) {
			using (Stream flujo = typeof(Ventana).Assembly.GetManifestResourceStream("LaViste." + nombre)) {
				using (StreamReader lector = new StreamReader(flujo)) {
					return lector.ReadToEnd();
				}
			}
		}

		async Task Iniciar() {
			string argumentos = "--autoplay-policy=no-user-gesture-required"; // para reproducir sin gesto del usuario
			if (prueba) {
				argumentos += " --remote-debugging-port=9556" // para depurar
					+ " --disable-features=CalculateNativeWinOcclusion" // que la prueba web siga corriendo aunque la ventana no se vea
					+ " --use-fake-device-for-media-stream"; // cámara y micrófono de mentira
			}
			try {
				// The tests use a separate data folder, so their profile never mixes with the real
				// one.
				entorno = await CoreWebView2Environment.CreateAsync(null,
					Path.Combine(Programa.Datos, prueba ? "WebView2-prueba" : "WebView2"),
					new CoreWebView2EnvironmentOptions(argumentos));
				await web.EnsureCoreWebView2Async(entorno);
			} catch (Exception e) {
				bool falta = e is WebView2RuntimeNotFoundException;
				string aviso = falta
					? "LaViste necesita el componente WebView2 de Microsoft (el motor de Edge),"
						+ " que no está instalado en esta computadora.\n\n" + "¿Abrir la página de descarga de Microsoft?"
					: "No se pudo iniciar el motor de la aplicación (WebView2):\n" + e.Message
						+ "\n\n" + "¿Abrir la página de descarga del componente WebView2 para reinstalarlo?";
				if (MessageBox.Show(this, aviso, "LaViste", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes) {
					AbrirEnNavegador("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
				}
				// Without the engine the window is useless, so it closes whatever the answer.
				Close();
				return;
			}
			CoreWebView2 core = web.CoreWebView2;
			core.Settings.AreDevToolsEnabled = prueba;
			core.Settings.IsStatusBarEnabled = false;
			core.Settings.IsPasswordAutosaveEnabled = false;
			core.Settings.IsGeneralAutofillEnabled = false;
			core.Settings.UserAgent = core.Settings.UserAgent + " LaVisteWindows/" + Programa.Version;
			// El puente nativo se publica y su script se añade a cada documento nuevo.
			core.AddHostObjectToScript("puente", new Puente(this));
			// This is registered before the first Navigate, so the bridge script also runs in the
			// first document.
			await core.AddScriptToExecuteOnDocumentCreatedAsync(Recurso("puente.js"));
			// The filter and handler are in place before Navigate, so the first request is already
			// served from disk.
			core.AddWebResourceRequestedFilter("https://" + Host + "/*", CoreWebView2WebResourceContext.All);
			core.WebResourceRequested += ServirArchivo;
			core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
				if (!EsPropia(e.Uri)) { // Lo ajeno (YouTube, enlaces…) se abre fuera: el programa no debe salirse de su dominio.
					e.Cancel = true;
					AbrirEnNavegador(e.Uri);
				}
			};
			core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { // Los enlaces con target=_blank no abren una ventana nueva.
				e.Handled = true;
				if (EsPropia(e.Uri)) {
					core.Navigate(e.Uri);
				} else {
					AbrirEnNavegador(e.Uri);
				}
			};
			core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { // Solo nuestra página obtiene el micrófono; nada más.
				// Every other permission is denied, and so is the microphone for any page outside
				// the app.
				e.State = e.PermissionKind == CoreWebView2PermissionKind.Microphone && EsPropia(e.Uri)
					? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
			};
			core.ContextMenuRequested += delegate(object s, CoreWebView2ContextMenuRequestedEventArgs e) { // El menú del clic derecho suele estorbar: se cierra salvo en campos de texto, con selección o en la prueba.
				if (!prueba && !e.ContextMenuTarget.IsEditable && !e.ContextMenuTarget.HasSelection) {
					e.Handled = true;
				}
			};
			core.DocumentTitleChanged += delegate { Text = TituloDeVentana(core.DocumentTitle); };
			core.ContainsFullScreenElementChanged += delegate { PonerPantallaCompleta(core.ContainsFullScreenElement); };
			core.DownloadStarting += GuardarDescarga;
			core.Navigate("https://" + Host + "/");
		}
		// Sirve el archivo correspondiente a cada dirección de la aplicación: las rutas
		// bajo api/ se buscan como archivo JSON, y lo que no parece un archivo recibe
		// el inicio (para las páginas del programa).
		void ServirArchivo(object remitente, CoreWebView2WebResourceRequestedEventArgs e) {
			Uri direccion;
			if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out direccion)
				|| !string.Equals(direccion.Host, Host, StringComparison.OrdinalIgnoreCase)) {
				// Leaving Response unset lets the request go ahead without an answer from here.
				return;
			}
			// La ruta llega sin/con % en la etapa que toque; se normaliza antes de mirar.
			string ruta = Uri.UnescapeDataString(direccion.AbsolutePath).TrimStart('/');
			string ultimo = ruta.Substring(ruta.LastIndexOf('/') + 1);
			string nombre;
			if (ruta.StartsWith("api/")) {
				// For example, "api/lista" is read from "api/lista.json" on disk. No index.html
				// fallback applies here.
				nombre = ruta + ".json";
			} else {
				// A last segment without a dot is taken as a page of the app, so "ajustes" or
				// "a/b" gets index.html, while "a/b.js" is looked up as is. The empty path also
				// gets index.html.
				nombre = ruta.Length == 0 || ultimo.IndexOf('.') < 0 ? "index.html" : ruta;
			}
			string ruta_disco = Path.GetFullPath(Path.Combine(Programa.Www, nombre.Replace('/', Path.DirectorySeparatorChar)));
			if (!ruta_disco.StartsWith(Programa.Www + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
				|| !File.Exists(ruta_disco)) {
				e.Response = entorno.CreateWebResourceResponse(null, 404, "Not Found", "Content-Type: text/plain");
				return;
			}
			string tipo;
			if (!Tipos.TryGetValue(Path.GetExtension(ruta_disco).TrimStart('.').ToLowerInvariant(), out tipo)) {
				tipo = "application/octet-stream";
			}
			// The whole file is read into memory, and the stream is handed to WebView2 for the
			// response.
			e.Response = entorno.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(ruta_disco)), 200, "OK",
				"Content-Type: " + tipo);
		}

		// Lo que no es de la aplicación (páginas de YouTube, enlaces de las etiquetas…) se abre en el navegador del sistema.
		static bool EsPropia(string uri) {
			// about:, blob: and data: addresses are created by the page itself, so they stay
			// inside the window.
			return uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase)
				|| uri.StartsWith("about:") || uri.StartsWith("blob:") || uri.StartsWith("data:");
		}
		// Un vínculo https, http o mailto se entrega al navegador predeterminado (también desde el puente); el resto se ignora.
		public static void AbrirEnNavegador(string uri) {
			// Any other scheme, such as file: or javascript:, never reaches the shell.
			if (!uri.StartsWith("https://") && !uri.StartsWith("http://") && !uri.StartsWith("mailto:")) {
				return;
			}
			try {
				// If the shell cannot open the link, the error is ignored.
				Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
			} catch (Exception) {
			}
		}

		// Guardar descargas desde el visor: se pregunta dónde guardar con un diálogo
		// (la carpeta sugerida depende del tipo: vídeos, imágenes o documentos), y en
		// las pruebas se guarda sin diálogo en una carpeta de pruebas.
		void GuardarDescarga(object remitente, CoreWebView2DownloadStartingEventArgs e) {
			string sugerido = Path.GetFileName(e.ResultFilePath);
			if (prueba) {
				string carpeta_prueba = Path.Combine(Programa.Datos, "descargas-de-prueba");
				Directory.CreateDirectory(carpeta_prueba);
				// In tests the suggested name is kept, and Handled suppresses the browser's own
				// download UI.
				e.ResultFilePath = Path.Combine(carpeta_prueba, sugerido);
				e.Handled = true;
				return;
			}
			// El diálogo no se abre dentro del evento del navegador: se aplaza la descarga y se muestra después.
			CoreWebView2Deferral aplazo = e.GetDeferral();
			CoreWebView2DownloadOperation operacion = e.DownloadOperation;
			Luego(delegate {
				try {
					string extension = Path.GetExtension(sugerido).TrimStart('.').ToLowerInvariant();
					Environment.SpecialFolder general = Environment.SpecialFolder.MyDocuments;
					if (DeVideo.Contains(extension)) general = Environment.SpecialFolder.MyVideos;
					else if (DeImagen.Contains(extension)) general = Environment.SpecialFolder.MyPictures;
					using (SaveFileDialog dialogo = new SaveFileDialog()) {
						dialogo.FileName = sugerido;
						dialogo.InitialDirectory = Environment.GetFolderPath(general);
						dialogo.Filter = (extension.Length > 0 ? extension.ToUpperInvariant() + "|*." + extension + "|" : "")
							+ "Todos los archivos|*.*";
						dialogo.OverwritePrompt = true;
						// When the dialog is closed without OK, the download is cancelled rather
						// than saved to the default path.
						if (dialogo.ShowDialog(this) != DialogResult.OK) {
							e.Cancel = true;
							return;
						}
						string destino = dialogo.FileName;
						e.ResultFilePath = destino;
						e.Handled = true;
						// The handler keeps destino, so the notice names the path that was
						// actually chosen. Any state other than these two raises no notice.
						operacion.StateChanged += delegate(object o, object a) {
							if (operacion.State == CoreWebView2DownloadState.Completed) {
								Avisar("Guardado en " + destino);
							} else if (operacion.State == CoreWebView2DownloadState.Interrupted) {
								Avisar("No se pudo guardar el archivo");
							}
						};
					}
				} finally {
					aplazo.Complete();
				}
			});
		}

		// Lleva una acción a la ventana (no hace nada si ya está cerrada).
		void Luego(Action accion) {
			// Once disposed, or before the handle exists, BeginInvoke would throw. The action is
			// then dropped quietly.
			if (IsDisposed) {
				return;
			}
			try {
				BeginInvoke(accion);
			} catch (InvalidOperationException) {
			}
		}
		// Ejecuta una acción en el hilo de la ventana.
		public void EnLaVentana(Action accion) {
			Luego(accion);
		}
		// Ejecuta un script en la página; el resultado no se usa.
		public void EjecutarScript(string codigo) {
			if (web.CoreWebView2 != null) {
				web.CoreWebView2.ExecuteScriptAsync(codigo);
			}
		}
		// Trae la ventana al frente.
		public void TraerAlFrente() {
			Luego(delegate {
				if (WindowState == FormWindowState.Minimized) {
					WindowState = FormWindowState.Normal;
				}
				Show();
				Activate();
			});
		}
		// Revisa si quedó un pedido para abrir un archivo y lo entrega a la página.
		public void RevisarPedidoDeArchivo(string sufijo) {
			string archivo = Programa.PedidoDeArchivo(sufijo);
			try {
				if (!File.Exists(archivo)) {
					return;
				}
				// The request file is read once and deleted, so the same file is not delivered
				// twice. Read or delete errors leave the page unnotified.
				Programa.ArchivoPendiente = File.ReadAllText(archivo).Trim();
				File.Delete(archivo);
			} catch (Exception) {
				return;
			}
			Luego(delegate {
				EjecutarScript("window.dispatchEvent(new CustomEvent('loviste:abrir'))");
			});
		}
		// Aviso breve en la página, con un enlace opcional.
		public void Avisar(string texto, string enlace = null) {
			System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer();
			Luego(delegate {
				// Serializing makes the text a quoted JS string, so quotes in it cannot break the
				// script. A null link becomes null.
				EjecutarScript("window.__avisoNativo && window.__avisoNativo(" + json.Serialize(texto) + ", " + json.Serialize(enlace) + ")");
			});
		}
		// Encaja la ventana en la pantalla para mostrar video a toda pantalla: sin bordes y ocupando toda la pantalla.
		public void PonerPantallaCompleta(bool activa) {
			Luego(delegate {
				// Repeated events with the same state are ignored. Otherwise a second "on" would
				// overwrite the saved state with the fullscreen one.
				if (activa == pantallaCompleta) {
					return;
				}
				pantallaCompleta = activa;
				if (activa) {
					// The previous state must be captured before anything below changes it.
					// RestoreBounds is used when maximized so that the normal-size rectangle is
					// kept.
					estadoPrevio = WindowState;
					bordePrevio = FormBorderStyle;
					limitesPrevios = WindowState == FormWindowState.Normal
						? Bounds : RestoreBounds;
					FormBorderStyle = FormBorderStyle.None;
					// A maximized window ignores new Bounds, so it has to be made Normal before it
					// is resized.
					if (WindowState != FormWindowState.Normal) {
						WindowState = FormWindowState.Normal;
					}
					// Las pruebas no ven la pantalla: la ventana queda fuera de vista.
					Bounds = prueba
						? new Rectangle(-20000, 0, 1920, 1080)
						: Screen.FromControl(this).Bounds;
				} else {
					// This is the reverse order: border first, then size, and the state last, so a
					// window that was maximized maximizes over its restored bounds.
					FormBorderStyle = bordePrevio;
					Bounds = limitesPrevios;
					WindowState = estadoPrevio;
				}
			});
		}
		// Palanca mínima para pruebas: la ventana real entra sola a pantalla completa cuando ContainsFullScreenElement cambia.
		public void AlternarPantallaCompleta() {
			Luego(delegate {
				PonerPantallaCompleta(!pantallaCompleta);
			});
		}
		public bool EsPrueba { get { return prueba; } }
	}

	// Recuerda dónde dejó la ventana y qué tamaño tenía (en ventana.txt).
	static class Geometria {
		static string Archivo { get { return Path.Combine(Programa.Datos, "ventana.txt"); } }

		// Pone la ventana donde se dejó la vez anterior (si ese sitio ya no existe,
		// centrada); las pruebas no recuerdan nada y siempre quedan fuera de vista.
		public static void Restaurar(Form ventana, bool prueba) {
			// Las medidas son para 96 ppp; se escalan según la densidad de la pantalla.
			float zoom = Graphics.FromHwnd(IntPtr.Zero).DpiX / 96f;
			// For example, at 144 dpi the minimum is 720×840.
			ventana.MinimumSize = new Size((int)(480 * zoom), (int)(560 * zoom));
			if (prueba) {
				ventana.Bounds = new Rectangle(-20000, 0, 1280, 800);
				return;
			}
			try {
				string[] partes = File.ReadAllText(Archivo).Split(';');
				// A missing file, a non-number, or fewer than five fields throws here and falls
				// through to the centered default.
				int[] n = partes.Select(int.Parse).ToArray();
				Rectangle guardada = new Rectangle(n[0], n[1], n[2], n[3]);
				// A rectangle that touches no current working area, for example after a monitor
				// was removed, is not restored.
				if (Screen.AllScreens.Any(p => p.WorkingArea.IntersectsWith(guardada))) {
					ventana.Bounds = guardada;
					if (n[4] == 1) {
						ventana.WindowState = FormWindowState.Maximized;
					}
					return;
				}
			} catch (Exception) {
			}
			Rectangle area = Screen.PrimaryScreen.WorkingArea;
			// Size is 1280×860 at 96 dpi, capped at 90% of the work area. At 144 dpi (zoom 1.5)
			// that gives 1920×1290, and on a 1920×1040 area it is capped to 1728×936.
			int w = Math.Min((int)(1280 * zoom), area.Width * 9 / 10);
			int h = Math.Min((int)(860 * zoom), area.Height * 9 / 10);
			ventana.Bounds = new Rectangle(area.Left + (area.Width - w) / 2, area.Top + (area.Height - h) / 2, w, h);
		}
		// Guarda los límites y si la ventana estaba maximizada, no los límites maximizados.
		public static void Guardar(Rectangle limites, FormWindowState estado) {
			try {
				int maximizada = estado == FormWindowState.Maximized ? 1 : 0;
				File.WriteAllText(Archivo, string.Join(";", limites.X, limites.Y, limites.Width, limites.Height, maximizada));
			} catch (Exception) {
			}
		}
	}
}
