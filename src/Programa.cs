using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LaViste {
	// El inicio del programa y lo que la ventana lee de él: versión, icono y carpetas.
	static class Programa {
		// El archivo que la página debe abrir: el que se dio al iniciar o el que pidió otro inicio.
		public static string ArchivoPendiente;

		public static string Version { get { return typeof(Programa).Assembly.GetName().Version.ToString(3); } }
		public static Icon Icono() {
			return new Icon(typeof(Programa).Assembly.GetManifestResourceStream("LaViste.icono.ico"));
		}
		// La carpeta de datos del usuario para LaViste (se crea si falta).
		public static string Datos {
			get {
				string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LaViste");
				Directory.CreateDirectory(carpeta);
				return carpeta;
			}
		}
		// La carpeta www junto al programa, sin separador al final.
		public static string Www { get { return Path.Combine(Path.GetDirectoryName(typeof(Programa).Assembly.Location), "www"); } }
		// El archivo en Datos por el que otro inicio pide abrir un archivo.
		public static string PedidoDeArchivo(string sufijo) {
			return Path.Combine(Datos, "abrir" + sufijo + ".txt");
		}

		[STAThread]
		public static void Main(string[] argumentos) {
			bool prueba = argumentos.Contains("--prueba");
			// El modo de prueba tiene su propia ventana, con su cerrojo y sus pedidos.
			string sufijo = prueba ? "-prueba" : "";
			string archivo = argumentos.FirstOrDefault(a => a != "--prueba");
			if (archivo != null) {
				archivo = Path.GetFullPath(archivo);
			}
			using (FileStream cerrojo = new FileStream(Path.Combine(Datos, "cerrojo" + sufijo), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)) {
				try {
					cerrojo.Lock(0, 1);
				} catch (IOException) {
					// Ya hay una ventana abierta: se le pide el archivo, escrito entero antes de
					// tomar el nombre que ella vigila, y este inicio termina.
					if (archivo != null) {
						string pedido = PedidoDeArchivo(sufijo);
						File.WriteAllText(pedido + ".tmp", archivo);
						File.Delete(pedido);
						File.Move(pedido + ".tmp", pedido);
					}
					return;
				}
				ArchivoPendiente = archivo;
				Ventana ventana = new Ventana(prueba);
				// El vigía avisa desde otro hilo; la ventana revisa el pedido en el suyo. El
				// pedido llega renombrado, y Mono lo cuenta como creado.
				using (FileSystemWatcher vigia = new FileSystemWatcher(Datos, Path.GetFileName(PedidoDeArchivo(sufijo)))) {
					FileSystemEventHandler revisar = delegate {
						ventana.EnLaVentana(delegate {
							ventana.RevisarPedidoDeArchivo(sufijo);
							ventana.TraerAlFrente();
						});
					};
					vigia.Created += revisar;
					vigia.Renamed += revisar.Invoke;
					vigia.EnableRaisingEvents = true;
					Application.Run(ventana);
				}
			}
		}
	}
}
