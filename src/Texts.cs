/*
 * Picks the interface language once from the Windows UI language and exposes that language's
 * message table, along with a small printf-like formatter for the placeholders in those messages.
 * The language is read through a kernel32 call, reduced to its primary language and looked up in a
 * fixed map. Anything unmapped, or any failure, becomes English. Lang and L are computed during
 * static initialization, so the choice is fixed for the whole process. Callers index L by position
 * and fill its placeholders through Fmt, passing arguments in placeholder order.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PelmeNex;

internal static class Texts
{

// Die Oberflaechensprache richtet sich nach der Windows-Sprache.
// Unbekannte Sprachen ergeben Englisch.
[DllImport("kernel32.dll")] static extern ushort GetUserDefaultUILanguage();
/// <summary>
/// Returns a key of Txt: either the mapped code for the user's UI language or "en". The catch also
/// covers the native call itself failing, for example when kernel32 cannot be loaded.
/// </summary>
static string WindowsLang()
{
	try
	{
		// A LANGID keeps the primary language in its low 10 bits and the region above them, so the
		// mask drops the region: 0x0407 and 0x0C07 both become 0x07 and map to "de".
		int p = GetUserDefaultUILanguage() & 0x3ff;
		return LangId.TryGetValue(p, out var o) ? o : "en";
	}
	catch { return "en"; }
}

// Platzhalter-Syntax aehnlich dem Zeichenkettenformat von printf in C. Verwendete Kombinationen:
// %s – Zeichenkette   %d – ganze Zahl   %.1f – Kommazahl mit einer Nachkommastelle.
public static string Fmt(string fmt, params object[] args)
{
	var sb = new StringBuilder();
	// Index of the next argument. Each %s, %d or %.Nf consumes exactly one, in order, so args must
	// hold at least as many values as the format has placeholders.
	int i = 0;
	for (int p = 0; p < fmt.Length; p++)
	{
		char c = fmt[p];
		// A '%' that is the final character has no specifier to read and is copied literally.
		if (c != '%' || p + 1 >= fmt.Length) { sb.Append(c); continue; }
		// The pre-increment moves p onto the specifier, so the loop's own increment then steps
		// past it.
		char d = fmt[++p];
		if (d == '%') { sb.Append('%'); continue; }
		// The invariant culture makes numeric arguments format the same regardless of the
		// machine's regional settings.
		if (d == 's') { sb.Append(Convert.ToString(args[i++], System.Globalization.CultureInfo.InvariantCulture)); continue; }
		// %d goes through double and Math.Truncate, so fractions are cut toward zero rather than
		// rounded: Fmt("%d %%", 42.9) yields "42 %", and -2.7 yields "-2".
		if (d == 'd') { sb.Append(Convert.ToInt64(Math.Truncate(Convert.ToDouble(args[i++], System.Globalization.CultureInfo.InvariantCulture))).ToString(System.Globalization.CultureInfo.InvariantCulture)); continue; }
		// Only a single digit between '.' and 'f' is understood. Its value n becomes the precision
		// of an "F" format with '.' as the separator, so Fmt("%.1f GB", 4) gives "4.0 GB". p += 2
		// skips the digit and the 'f'.
		if (d == '.' && p + 2 < fmt.Length && fmt[p + 2] == 'f') { int n = fmt[p + 1] - '0'; sb.Append(Convert.ToDouble(args[i++], System.Globalization.CultureInfo.InvariantCulture).ToString("F" + n, System.Globalization.CultureInfo.InvariantCulture)); p += 2; continue; }
		// Unknown specifiers, including a '.' not followed by a digit and 'f', are echoed
		// unchanged and consume no argument.
		sb.Append('%').Append(d);
	}
	return sb.ToString();
}
/// <summary>
/// Message tables keyed by the codes LangId can yield. Entries are read by position through L, so
/// every language must list the same messages in the same order, with placeholders matching what
/// callers pass to Fmt.
/// </summary>
static readonly Dictionary<string, string[]> Txt = new()
{
	["de"] = new[] { "Prüfe Dateien …", "Lade Update: %s (%d/%d)", "Taltevel ist aktuell.", "SPIELEN", "EINSTELLUNGEN", "WEBSEITE",
		"Update-Server nicht erreichbar. Bitte später erneut versuchen.",
		"Update-Daten ungültig. Bitte später erneut versuchen.",
		"Bitte schließe Taltevel, damit das Update installiert werden kann.",
		"Download fehlerhaft. Bitte erneut versuchen.", "ERNEUT",
		"Prüfe Dateien … %d %%", "Verbindung unterbrochen. Neuer Versuch %d/%d …",
		"Zu wenig Speicherplatz: %.1f GB werden benötigt.",
		"Kein Schreibzugriff auf den Taltevel-Ordner. Verschiebe ihn z. B. nach C:\\Spiele.",
		"Warte auf Server …", "Taltevel.exe ließ sich nicht starten. Prüfe deinen Virenscanner." },
	["en"] = new[] { "Checking files …", "Downloading update: %s (%d/%d)", "Taltevel is up to date.", "PLAY", "SETTINGS", "WEBSITE",
		"Update server unreachable. Please try again later.",
		"Update data invalid. Please try again later.",
		"Please close Taltevel so the update can be installed.",
		"Download failed. Please try again.", "RETRY",
		"Checking files … %d %%", "Connection lost. Retrying %d/%d …",
		"Not enough disk space: %.1f GB required.",
		"No write access to the Taltevel folder. Move it, e.g. to C:\\Games.",
		"Waiting for server …", "Taltevel.exe could not be started. Check your antivirus." },
	["es"] = new[] { "Comprobando archivos …", "Descargando actualización: %s (%d/%d)", "Taltevel está actualizado.", "JUGAR", "AJUSTES", "WEB",
		"Servidor de actualización no disponible. Inténtalo más tarde.",
		"Datos de actualización no válidos. Inténtalo más tarde.",
		"Cierra Taltevel para poder instalar la actualización.",
		"Descarga fallida. Inténtalo de nuevo.", "REINTENTAR",
		"Comprobando archivos … %d %%", "Conexión perdida. Reintento %d/%d …",
		"Espacio insuficiente: se necesitan %.1f GB.",
		"Sin permiso de escritura en la carpeta de Taltevel. Muévela, p. ej. a C:\\Juegos.",
		"Esperando al servidor …", "No se pudo iniciar Taltevel.exe. Revisa tu antivirus." },
	["fr"] = new[] { "Vérification des fichiers …", "Téléchargement : %s (%d/%d)", "Taltevel est à jour.", "JOUER", "OPTIONS", "SITE WEB",
		"Serveur de mise à jour injoignable. Réessaie plus tard.",
		"Données de mise à jour invalides. Réessaie plus tard.",
		"Ferme Taltevel pour installer la mise à jour.",
		"Téléchargement échoué. Réessaie.", "RÉESSAYER",
		"Vérification des fichiers … %d %%", "Connexion perdue. Nouvel essai %d/%d …",
		"Espace disque insuffisant : %.1f Go nécessaires.",
		"Pas d'accès en écriture au dossier Taltevel. Déplace-le, p. ex. vers C:\\Jeux.",
		"En attente du serveur …", "Impossible de lancer Taltevel.exe. Vérifie ton antivirus." },
	["hu"] = new[] { "Fájlok ellenőrzése …", "Frissítés letöltése: %s (%d/%d)", "A Taltevel naprakész.", "JÁTÉK", "BEÁLLÍTÁSOK", "WEBOLDAL",
		"A frissítési szerver nem érhető el. Próbáld újra később.",
		"Érvénytelen frissítési adatok. Próbáld újra később.",
		"Zárd be a Taltevelt, hogy a frissítés települhessen.",
		"Sikertelen letöltés. Próbáld újra.", "ÚJRA",
		"Fájlok ellenőrzése … %d %%", "Megszakadt a kapcsolat. Új próbálkozás %d/%d …",
		"Kevés a tárhely: %.1f GB szükséges.",
		"Nincs írási jog a Taltevel mappához. Helyezd át, pl. ide: C:\\Jatekok.",
		"Várakozás a szerverre …", "A Taltevel.exe nem indítható. Ellenőrizd a víruskeresőt." },
	["it"] = new[] { "Controllo dei file …", "Download aggiornamento: %s (%d/%d)", "Taltevel è aggiornato.", "GIOCA", "IMPOSTAZIONI", "SITO WEB",
		"Server di aggiornamento non raggiungibile. Riprova più tardi.",
		"Dati di aggiornamento non validi. Riprova più tardi.",
		"Chiudi Taltevel per installare l'aggiornamento.",
		"Download non riuscito. Riprova.", "RIPROVA",
		"Controllo dei file … %d %%", "Connessione persa. Nuovo tentativo %d/%d …",
		"Spazio insufficiente: servono %.1f GB.",
		"Nessun accesso in scrittura alla cartella Taltevel. Spostala, ad es. in C:\\Giochi.",
		"In attesa del server …", "Impossibile avviare Taltevel.exe. Controlla l'antivirus." },
	["pl"] = new[] { "Sprawdzanie plików …", "Pobieranie aktualizacji: %s (%d/%d)", "Taltevel jest aktualny.", "GRAJ", "USTAWIENIA", "STRONA",
		"Serwer aktualizacji niedostępny. Spróbuj później.",
		"Nieprawidłowe dane aktualizacji. Spróbuj później.",
		"Zamknij Taltevel, aby zainstalować aktualizację.",
		"Pobieranie nie powiodło się. Spróbuj ponownie.", "PONÓW",
		"Sprawdzanie plików … %d %%", "Połączenie przerwane. Ponowna próba %d/%d …",
		"Za mało miejsca: potrzeba %.1f GB.",
		"Brak prawa zapisu w folderze Taltevel. Przenieś go, np. do C:\\Gry.",
		"Oczekiwanie na serwer …", "Nie można uruchomić Taltevel.exe. Sprawdź program antywirusowy." },
	["pt"] = new[] { "A verificar ficheiros …", "A transferir atualização: %s (%d/%d)", "O Taltevel está atualizado.", "JOGAR", "DEFINIÇÕES", "SITE",
		"Servidor de atualização indisponível. Tenta mais tarde.",
		"Dados de atualização inválidos. Tenta mais tarde.",
		"Fecha o Taltevel para instalar a atualização.",
		"Transferência falhou. Tenta novamente.", "REPETIR",
		"A verificar ficheiros … %d %%", "Ligação perdida. Nova tentativa %d/%d …",
		"Espaço insuficiente: são precisos %.1f GB.",
		"Sem acesso de escrita à pasta do Taltevel. Move-a, p. ex. para C:\\Jogos.",
		"A aguardar o servidor …", "Não foi possível iniciar o Taltevel.exe. Verifica o antivírus." },
	["ro"] = new[] { "Se verifică fișierele …", "Se descarcă actualizarea: %s (%d/%d)", "Taltevel este actualizat.", "JOACĂ", "SETĂRI", "SITE",
		"Serverul de actualizare nu răspunde. Încearcă mai târziu.",
		"Date de actualizare invalide. Încearcă mai târziu.",
		"Închide Taltevel pentru a instala actualizarea.",
		"Descărcare eșuată. Încearcă din nou.", "REÎNCEARCĂ",
		"Se verifică fișierele … %d %%", "Conexiune pierdută. Reîncercare %d/%d …",
		"Spațiu insuficient: sunt necesari %.1f GB.",
		"Fără drept de scriere în folderul Taltevel. Mută-l, de ex. în C:\\Jocuri.",
		"Se așteaptă serverul …", "Taltevel.exe nu a putut porni. Verifică antivirusul." },
	["tr"] = new[] { "Dosyalar kontrol ediliyor …", "Güncelleme indiriliyor: %s (%d/%d)", "Taltevel güncel.", "OYNA", "AYARLAR", "WEB SİTESİ",
		"Güncelleme sunucusuna ulaşılamıyor. Daha sonra tekrar dene.",
		"Güncelleme verileri geçersiz. Daha sonra tekrar dene.",
		"Güncellemenin kurulması için Taltevel'u kapat.",
		"İndirme başarısız. Tekrar dene.", "TEKRAR",
		"Dosyalar kontrol ediliyor … %d %%", "Bağlantı koptu. Yeniden deneniyor %d/%d …",
		"Yetersiz disk alanı: %.1f GB gerekli.",
		"Taltevel klasörüne yazma izni yok. Klasörü taşı, ör. C:\\Oyunlar.",
		"Sunucu bekleniyor …", "Taltevel.exe başlatılamadı. Antivirüsünü kontrol et." },
};
/// <summary>
/// Primary language IDs of the supported languages. Every value here must also be a key in Txt, or
/// the lookup for L would throw during type initialization.
/// </summary>
static readonly Dictionary<int, string> LangId = new()
{
	[0x07] = "de", [0x09] = "en", [0x0A] = "es", [0x0C] = "fr", [0x0E] = "hu", [0x10] = "it", [0x15] = "pl",
	[0x16] = "pt", [0x18] = "ro", [0x1F] = "tr"
};
/// <summary>
/// Static fields initialize in textual order, so LangId must stay above this line. Otherwise
/// WindowsLang would see a null map, land in the catch and always pick English.
/// </summary>
public static readonly string Lang = WindowsLang();
/// <summary>
/// Resolved once, so the language cannot change while the process runs.
/// </summary>
public static readonly string[] L = Txt[Lang];

}
