using System.Runtime.InteropServices;

namespace LaViste {
	// El objeto nativo que la página ve como chrome.webview.hostObjects.puente.
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class Puente {
		readonly Ventana ventana;

		internal Puente(Ventana ventana) {
			this.ventana = ventana;
		}
		public void AbrirEnNavegador(string uri) {
			Ventana.AbrirEnNavegador(uri);
		}
		// Entrega el archivo pendiente una sola vez.
		public string TomarArchivoPendiente() {
			string archivo = Programa.ArchivoPendiente;
			Programa.ArchivoPendiente = null;
			return archivo;
		}
		public void AlternarPantallaCompleta() {
			ventana.AlternarPantallaCompleta();
		}
		public bool EsPrueba { get { return ventana.EsPrueba; } }
	}
}
