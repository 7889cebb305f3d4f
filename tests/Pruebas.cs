/*
 * xUnit tests that run the real start-up code on an STA thread and drive the stub engine's
 * page-side members (Pedir, Navigate, PedirPermiso, MostrarMenuContextual, Descargar) to check how
 * the window answers. VentanaDePrueba opens one --prueba window that the whole test class shares
 * through IClassFixture. Every call that touches the window or its engine goes to the window's
 * thread through Invoke. Some tests also start a normal window, which takes the lock file without
 * the -prueba suffix, so it can open next to the test window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace LaViste {
	// La ventana de prueba, abierta por el inicio del programa una vez para todas las pruebas.
	public class VentanaDePrueba : IDisposable {
		internal readonly Ventana Ventana;
		internal readonly CoreWebView2 Core;

		public VentanaDePrueba() {
			// Iniciar returns only once the engine has a Source, so Core is already set up here.
			Ventana = Iniciar(true);
			Core = Motor(Ventana);
		}
		public void Dispose() {
			Cerrar(Ventana);
		}

		// Inicia el programa en su propio hilo, como lo haría Windows, y espera su ventana.
		internal static Ventana Iniciar(bool prueba) {
			// Main blocks in Application.Run on this thread until the window closes. A new thread
			// does not honor Main's [STAThread], so the apartment is set by hand.
			Thread hilo = new Thread(delegate() { Programa.Main(prueba ? new[] { "--prueba" } : new string[0]); });
			hilo.SetApartmentState(ApartmentState.STA);
			hilo.Start();
			Ventana ventana = null;
			Esperar(delegate {
				ventana = Application.OpenForms.OfType<Ventana>().FirstOrDefault(v => v.EsPrueba == prueba);
				// The handle must exist before Invoke can be used, and the engine is read on the
				// window's thread. The wait ends only after the first navigation has set Source.
				return ventana != null && ventana.IsHandleCreated && En(ventana, () => Motor(ventana) != null && Motor(ventana).Source != null);
			});
			return ventana;
		}
		internal static void Cerrar(Ventana ventana) {
			En(ventana, delegate { ventana.Close(); });
			// Once the form is disposed, Main leaves Application.Run and its using blocks release
			// the watcher and the lock file, so a later Iniciar for the same mode can take the
			// lock again.
			Esperar(delegate { return ventana.IsDisposed; });
		}
		internal static CoreWebView2 Motor(Ventana ventana) {
			// Relies on the WebView2 being the first control of the window.
			return ((WebView2)ventana.Controls[0]).CoreWebView2;
		}
		internal static T En<T>(Ventana ventana, Func<T> accion) {
			return (T)ventana.Invoke(accion);
		}
		internal static void En(Ventana ventana, Action accion) {
			ventana.Invoke(accion);
		}
		internal static void Esperar(Func<bool> condicion) {
			// Up to 200 checks 50 ms apart, about 10 s. The assert then checks once more, so a
			// condition that turns true after the last loop check still passes.
			for (int i = 0; i < 200 && !condicion(); i++) {
				Thread.Sleep(50);
			}
			Assert.True(condicion());
		}
	}
}

namespace LaViste {
	public class PruebasDeLaVentana : IClassFixture<VentanaDePrueba> {
		const string App = "https://app.laviste.example/";
		readonly Ventana ventana;
		readonly CoreWebView2 core;

		public PruebasDeLaVentana(VentanaDePrueba prueba) {
			ventana = prueba.Ventana;
			core = prueba.Core;
		}
		T En<T>(Func<T> accion) {
			return VentanaDePrueba.En(ventana, accion);
		}
		void En(Action accion) {
			VentanaDePrueba.En(ventana, accion);
		}
		void Hasta(Func<bool> condicion) {
			VentanaDePrueba.Esperar(() => En(condicion));
		}

		[Fact]
		public void ElInicioMuestraLaAplicacion() {
			Assert.Equal(App, En(() => core.Source));
			Assert.Equal("LaViste", core.DocumentTitle);
			Assert.Equal("LaViste 1.0.0", En(() => ventana.Text));
			Assert.IsType<Puente>(core.ObjetosDelHost["puente"]);
			Assert.Contains("hostObjects.puente", core.ScriptsDeDocumento.Single());
		}

		[Fact]
		public void OtroInicioLePasaSuArchivo() {
			string archivo = Path.GetTempFileName();
			// A second process of the same assembly finds the -prueba lock held, writes its
			// request file and exits. GetTempFileName already returns a full path, so Main's
			// GetFullPath leaves it equal to archivo, which is compared below.
			Process otro = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Programa).Assembly.Location + "\" --prueba " + archivo) { UseShellExecute = false });
			Assert.True(otro.WaitForExit(20000));
			Hasta(() => core.ScriptsEjecutados.LastOrDefault() == "window.dispatchEvent(new CustomEvent('loviste:abrir'))");
			// The window has consumed the request file.
			Assert.False(File.Exists(Programa.PedidoDeArchivo("-prueba")));
			Puente puente = (Puente)core.ObjetosDelHost["puente"];
			Assert.Equal(archivo, puente.TomarArchivoPendiente());
			// The pending file is handed out once, so a second take gives null.
			Assert.Null(puente.TomarArchivoPendiente());
		}

		string Leer(string ruta, string tipo) {
			// Goes through the stub's Pedir, so only addresses covered by the window's filters get
			// a response. The check expects exactly one Content-Type header line.
			CoreWebView2WebResourceResponse respuesta = En(() => core.Pedir(App + ruta));
			Assert.Equal(200, respuesta.StatusCode);
			Assert.Equal("Content-Type: " + tipo, respuesta.Headers);
			return new StreamReader(respuesta.Content).ReadToEnd();
		}
		[Fact]
		public void SirveLosArchivosDeWww() {
			Directory.CreateDirectory(Path.Combine(Programa.Www, "api"));
			File.WriteAllText(Path.Combine(Programa.Www, "api", "lista.json"), "[]");
			File.WriteAllText(Path.Combine(Programa.Www, "datos.xyz"), "x");
			string inicio = File.ReadAllText(Path.Combine(Programa.Www, "index.html"));
			// Paths with no extension, at any depth, get index.html.
			foreach (string pagina in new[] { "", "ajustes", "a/b" }) {
				Assert.Equal(inicio, Leer(pagina, "text/html; charset=utf-8"));
			}
			// api/lista is answered from api/lista.json.
			Assert.Equal("[]", Leer("api/lista", "application/json; charset=utf-8"));
			Assert.Equal("x", Leer("datos.xyz", "application/octet-stream"));
			// A missing file with an extension, a missing api path and an encoded ../ all get 404.
			foreach (string falta in new[] { "a/b.js", "api/falta", "%2e%2e%2fLaViste.exe" }) {
				Assert.Equal(404, En(() => core.Pedir(App + falta)).StatusCode);
			}
			// No filter covers another host, so the stub gives no response at all.
			Assert.Null(En(() => core.Pedir("https://otro.example/index.html")));
		}

		[Theory]
		[InlineData("", "LaViste 1.0.0")]
		[InlineData("app.laviste.example/ajustes", "LaViste 1.0.0")]
		[InlineData(" LaViste ", "LaViste 1.0.0")]
		[InlineData("X — LaViste — LaViste", "X — LaViste 1.0.0 — LaViste")]
		[InlineData("Otra", "Otra · LaViste 1.0.0")]
		public void ElTituloSigueAlDocumento(string documento, string titulo) {
			// Reaches the private static TituloDeVentana through reflection. An empty title, a
			// bare address or a padded "LaViste" give the plain name and version. Only the first "
			// — LaViste" gets the version added, and any other title gets " · LaViste 1.0.0"
			// appended.
			MethodInfo tituloDeVentana = typeof(Ventana).GetMethod("TituloDeVentana", BindingFlags.NonPublic | BindingFlags.Static);
			Assert.Equal(titulo, tituloDeVentana.Invoke(null, new object[] { documento }));
		}

		[Fact]
		public void LoAjenoSeAbreFuera() {
			// The window cancels a navigation to another host, and the stub then leaves Source
			// unchanged.
			En(() => core.Navigate("https://otro.example/"));
			Assert.Equal(App, En(() => core.Source));
			foreach (string propia in new[] { "about:blank", "data:text/plain,x", "blob:" + App + "1", App + "ajustes" }) {
				En(() => core.Navigate(propia));
				Assert.Equal(propia, En(() => core.Source));
			}
			// about:blank has no <title>, so the stub uses the address as the document title.
			Assert.Equal("about:blank · LaViste 1.0.0", En(() => { core.Navigate("about:blank"); return ventana.Text; }));
			// A new window for another host counts as handled and leaves the page where it was;
			// one for the app is handled by navigating in place.
			Assert.True(En(() => core.AbrirVentanaNueva("https://otro.example/")));
			Assert.Equal("about:blank", En(() => core.Source));
			Assert.True(En(() => core.AbrirVentanaNueva(App)));
			Assert.Equal(App, En(() => core.Source));
		}

		[Fact]
		public void SoloLaAplicacionUsaElMicrofono() {
			Assert.Equal(CoreWebView2PermissionState.Allow, En(() => core.PedirPermiso(CoreWebView2PermissionKind.Microphone, App)));
			Assert.Equal(CoreWebView2PermissionState.Deny, En(() => core.PedirPermiso(CoreWebView2PermissionKind.Microphone, "https://otro.example/")));
			Assert.Equal(CoreWebView2PermissionState.Deny, En(() => core.PedirPermiso(CoreWebView2PermissionKind.Camera, App)));
		}

		[Fact]
		public void ElMenuContextualSoloEnCamposOConSeleccion() {
			// The test window always shows the menu. A normal window shows it only for editable
			// targets or a selection.
			Assert.True(En(() => core.MostrarMenuContextual(false, false)));
			Ventana real = VentanaDePrueba.Iniciar(false);
			CoreWebView2 motor = VentanaDePrueba.Motor(real);
			Assert.False(VentanaDePrueba.En(real, () => motor.MostrarMenuContextual(false, false)));
			Assert.True(VentanaDePrueba.En(real, () => motor.MostrarMenuContextual(true, false)));
			Assert.True(VentanaDePrueba.En(real, () => motor.MostrarMenuContextual(false, true)));
			VentanaDePrueba.Cerrar(real);
		}

		[Fact]
		public void LaPantallaCompletaTapaLaPantallaYVuelve() {
			Rectangle antes = En(() => ventana.Bounds);
			// Expected full-screen bounds for the test window, whatever the real screen is.
			Func<bool> completa = () => ventana.FormBorderStyle == FormBorderStyle.None && ventana.Bounds == new Rectangle(-20000, 0, 1920, 1080);
			Func<bool> normal = () => ventana.FormBorderStyle == FormBorderStyle.Sizable && ventana.Bounds == antes && ventana.WindowState == FormWindowState.Normal;
			En(() => core.CambiarPantallaCompleta(true));
			Hasta(completa);
			// A repeated request while already in full screen must not change what is restored,
			// which the next wait checks against antes.
			ventana.PonerPantallaCompleta(true);
			En(() => core.CambiarPantallaCompleta(false));
			Hasta(normal);
			Puente puente = (Puente)core.ObjetosDelHost["puente"];
			// The page's bridge goes through the same toggle as the engine's event.
			puente.AlternarPantallaCompleta();
			Hasta(completa);
			puente.AlternarPantallaCompleta();
			Hasta(normal);
		}

		[Fact]
		public void LaDescargaDePruebaSeGuardaSinDialogo() {
			// The test window saves straight into Datos/descargas-de-prueba, named after the last
			// segment of the URI path.
			En(() => core.Descargar(App + "index.html"));
			Assert.Equal(File.ReadAllText(Path.Combine(Programa.Www, "index.html")),
				File.ReadAllText(Path.Combine(Programa.Datos, "descargas-de-prueba", "index.html")));
		}

		[Fact]
		public void LaVentanaRecuerdaDondeQuedo() {
			string archivo = Path.Combine(Programa.Datos, "ventana.txt");
			File.Delete(archivo);
			Ventana real = VentanaDePrueba.Iniciar(false);
			Rectangle centrada = VentanaDePrueba.En(real, () => real.Bounds);
			VentanaDePrueba.En(real, delegate { real.Bounds = new Rectangle(100, 80, 900, 700); });
			VentanaDePrueba.Cerrar(real);
			// Bounds are saved as five fields separated by ";".
			Assert.Equal("100;80;900;700;0", File.ReadAllText(archivo));
			real = VentanaDePrueba.Iniciar(false);
			Assert.Equal(new Rectangle(100, 80, 900, 700), VentanaDePrueba.En(real, () => real.Bounds));
			VentanaDePrueba.Cerrar(real);
			// Too few fields, or a position far off the screen, fall back to the centred bounds
			// seen when no file existed.
			foreach (string mala in new[] { "1;2;3", "50000;0;900;700;0" }) {
				File.WriteAllText(archivo, mala);
				real = VentanaDePrueba.Iniciar(false);
				Assert.Equal(centrada, VentanaDePrueba.En(real, () => real.Bounds));
				VentanaDePrueba.Cerrar(real);
			}
			// La ventana de prueba ni lee ni escribe el archivo.
			File.WriteAllText(archivo, "100;80;900;700;0");
			// A test window built directly gets fixed bounds whatever the file says, and closing
			// it leaves the file as it was.
			Assert.Equal(new Rectangle(-20000, 0, 1280, 800), En(delegate {
				Ventana otra = new Ventana(true);
				otra.Show();
				otra.Close();
				return otra.Bounds;
			}));
			Assert.Equal("100;80;900;700;0", File.ReadAllText(archivo));
		}
	}
}
