/// <summary>
/// Serves the setup wizard page as one fixed HTML document, with its styles and browser script
/// inline. The C# side only returns the text. All live data reaches the page later, when its script
/// polls the JSON endpoint `/setup/status` and writes the results into the header fields and the
/// step cards. The page also lists trusted devices from that response. Revoking a device goes
/// through the DELETE pairing endpoint and then redraws the page from a fresh status read.
/// </summary>
internal static class SetupPageBuilder
{
    /// <summary>
    /// Takes no input and reads no state, so every call returns the same string. Any server value
    /// shown on the page must come from the status endpoint, not from this method. The body is a
    /// plain raw string literal, not `$`-prefixed, so the JavaScript `${...}` templates and the CSS
    /// braces pass through unchanged. Adding interpolation would turn those braces into C# holes.
    /// The closing delimiter sits at column zero, so no leading whitespace is trimmed from the
    /// markup.
    /// </summary>
    public static string CreateSetupHtml()
    {
        // The script calls `refresh` once on load and then every 3000 ms, with `no-store` so
        // cached status is never reused. The tunnel counts as connected only when both
        // `relayState.status` and `relayState.tunnel.status` equal `connected`. For example,
        // `connected` / `disconnected` shows a warn badge. The ready step is ok when either local
        // pairing or that tunnel check holds. The trusted badge counts devices with no
        // `revokedAtUtc`: three devices with one revoked shows `2 aktif` as ok, and all revoked
        // shows `0 aktif` as warn. Only unrevoked rows get a revoke button. An empty or cancelled
        // key prompt sends nothing. A non-ok reply shows an alert and skips the refresh. If
        // fetching or parsing fails, only the four step badges change, so the header and device
        // list keep their last values.
        return """
<!doctype html>
<html lang="tr">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>PhoneToPC Kurulum</title>
  <style>
    :root {
      color-scheme: light;
      --bg1: #f6f1e7;
      --bg2: #dde7f5;
      --ink: #16202c;
      --muted: #5d6875;
      --card: rgba(255,255,255,0.88);
      --line: rgba(22,32,44,0.10);
      --accent: #0f6ac7;
      --okBg: rgba(224, 247, 232, 0.95);
      --okInk: #1c6a38;
      --warnBg: rgba(255, 243, 214, 0.96);
      --warnInk: #875900;
    }
    * { box-sizing: border-box; }
    body {
      margin: 0;
      min-height: 100vh;
      font-family: "Segoe UI", system-ui, sans-serif;
      color: var(--ink);
      background:
        radial-gradient(circle at top left, rgba(15,106,199,0.12), transparent 34%),
        linear-gradient(135deg, var(--bg1), var(--bg2));
      padding: 24px;
    }
    .shell {
      width: min(1100px, 100%);
      margin: 0 auto;
      display: grid;
      gap: 24px;
    }
    .hero, .panel, .step {
      background: var(--card);
      border: 1px solid var(--line);
      border-radius: 28px;
      box-shadow: 0 24px 80px rgba(22,32,44,0.12);
    }
    .hero {
      padding: 32px;
      display: grid;
      gap: 18px;
    }
    .eyebrow {
      margin: 0;
      color: var(--accent);
      font-weight: 700;
      letter-spacing: .04em;
      text-transform: uppercase;
      font-size: 12px;
    }
    h1 {
      margin: 0;
      font-size: clamp(32px, 5vw, 54px);
      line-height: 1.02;
    }
    .lead {
      margin: 0;
      color: var(--muted);
      font-size: 18px;
      line-height: 1.6;
      max-width: 760px;
    }
    .hero-grid, .steps {
      display: grid;
      gap: 16px;
    }
    .hero-grid {
      grid-template-columns: repeat(3, minmax(0, 1fr));
    }
    .steps {
      grid-template-columns: repeat(2, minmax(0, 1fr));
    }
    .panel {
      padding: 18px 20px;
    }
    .step {
      padding: 22px;
      display: grid;
      gap: 14px;
    }
    .topline {
      display: flex;
      align-items: center;
      justify-content: space-between;
      gap: 12px;
    }
    .step-number {
      font-size: 12px;
      letter-spacing: .08em;
      text-transform: uppercase;
      color: var(--muted);
      font-weight: 700;
    }
    .state {
      display: inline-flex;
      align-items: center;
      gap: 8px;
      padding: 8px 12px;
      border-radius: 999px;
      font-size: 13px;
      font-weight: 700;
      background: rgba(22,32,44,0.06);
      color: var(--muted);
    }
    .state.ok {
      background: var(--okBg);
      color: var(--okInk);
    }
    .state.warn {
      background: var(--warnBg);
      color: var(--warnInk);
    }
    h2 {
      margin: 0;
      font-size: 24px;
    }
    p {
      margin: 0;
      color: var(--muted);
      line-height: 1.6;
    }
    .actions {
      display: flex;
      flex-wrap: wrap;
      gap: 12px;
    }
    a.button, button.button {
      display: inline-flex;
      align-items: center;
      justify-content: center;
      min-height: 44px;
      padding: 0 16px;
      border-radius: 14px;
      border: 0;
      text-decoration: none;
      font-weight: 700;
      background: var(--accent);
      color: white;
      cursor: pointer;
      font: inherit;
    }
    a.button.secondary, button.button.secondary {
      background: rgba(15,106,199,0.10);
      color: var(--accent);
    }
    .facts {
      display: grid;
      gap: 10px;
    }
    .fact {
      padding: 12px 14px;
      border-radius: 16px;
      border: 1px solid var(--line);
      background: rgba(255,255,255,0.72);
    }
    .label {
      display: block;
      margin-bottom: 6px;
      font-size: 12px;
      letter-spacing: .08em;
      text-transform: uppercase;
      color: var(--muted);
    }
    code {
      font-family: Consolas, monospace;
      font-size: 14px;
      word-break: break-all;
    }
    .hint {
      font-size: 14px;
    }
    .device-list {
      display: grid;
      gap: 10px;
    }
    .device-row {
      display: grid;
      gap: 10px;
      padding: 12px 14px;
      border-radius: 16px;
      border: 1px solid var(--line);
      background: rgba(255,255,255,0.72);
    }
    .device-row.revoked {
      opacity: .68;
    }
    @media (max-width: 900px) {
      .hero-grid, .steps {
        grid-template-columns: 1fr;
      }
    }
  </style>
</head>
<body>
  <main class="shell">
    <section class="hero">
      <p class="eyebrow">PhoneToPC Setup Wizard</p>
      <h1>Bilgisayari ve telefonu ayni akista hazirla</h1>
      <p class="lead">Bu ekran yerel eslesmeyi, relay hazirligini ve su anki tunnel durumunu tek yerden gosterir. Yeni kullanici once burada baslayip sonra ana ekrana gecebilir.</p>
      <div class="hero-grid">
        <div class="panel">
          <span class="label">PC adi</span>
          <code id="device-name">Yukleniyor...</code>
        </div>
        <div class="panel">
          <span class="label">Yerel adres</span>
          <code id="local-base-url">Yukleniyor...</code>
        </div>
        <div class="panel">
          <span class="label">Relay cihaz ID</span>
          <code id="relay-device-id">Yukleniyor...</code>
        </div>
      </div>
    </section>

    <section class="steps">
      <article class="step">
        <div class="topline">
          <span class="step-number">Adim 1</span>
          <span class="state" id="local-state">Kontrol ediliyor</span>
        </div>
        <h2>Yerel QR ile bagla</h2>
        <p id="local-copy">Telefon ve PC ayni agdaysa bu en hizli ilk kurulum yolu.</p>
        <div class="actions">
          <a class="button" href="/pair">Yerel QR ac</a>
        </div>
      </article>

      <article class="step">
        <div class="topline">
          <span class="step-number">Adim 2</span>
          <span class="state" id="relay-state">Kontrol ediliyor</span>
        </div>
        <h2>Relay hazirligini dogrula</h2>
        <p id="relay-copy">Uzak erisim icin relay ayarlari ve aktif tunnel birlikte hazir olmali.</p>
        <div class="actions">
          <a class="button" href="/api/pairing/relay/manage">Relay QR ac</a>
        </div>
      </article>

      <article class="step">
        <div class="topline">
          <span class="step-number">Adim 3</span>
          <span class="state" id="tunnel-state">Kontrol ediliyor</span>
        </div>
        <h2>Canli baglantiyi izle</h2>
        <p id="tunnel-copy">Tunnel bagliysa Android uzaktan dosya istekleri 503 yerine bu kanal uzerinden gider.</p>
        <div class="facts">
          <div class="fact">
            <span class="label">Tunnel durumu</span>
            <code id="tunnel-status-detail">Yukleniyor...</code>
          </div>
          <div class="fact">
            <span class="label">Son hata</span>
            <code id="tunnel-error-detail">Yok</code>
          </div>
        </div>
      </article>

      <article class="step">
        <div class="topline">
          <span class="step-number">Adim 4</span>
          <span class="state" id="ready-state">Kontrol ediliyor</span>
        </div>
        <h2>Dosya ekranina gec</h2>
        <p id="ready-copy">Eslesme tamamlandiginda ana ekrana gecebilir ve fotograf veya belge aktarimini baslatabilirsin.</p>
        <div class="actions">
          <a class="button" href="/">Ana ekrani ac</a>
          <a class="button secondary" href="/api/pairing/relay/manage">Uzak erisim QR</a>
        </div>
      </article>

      <article class="step">
        <div class="topline">
          <span class="step-number">Guvenlik</span>
          <span class="state" id="trusted-state">Kontrol ediliyor</span>
        </div>
        <h2>Guvenilen cihazlar</h2>
        <p id="trusted-copy">Telefondan gelen local istekler burada gorunur. Kayip veya eski cihazin erisimini iptal edebilirsin.</p>
        <div class="device-list" id="trusted-devices"></div>
      </article>
    </section>
  </main>

  <script>
    const byId = (id) => document.getElementById(id);

    function setState(id, kind, text) {
      const element = byId(id);
      element.className = 'state' + (kind ? ' ' + kind : '');
      element.textContent = text;
    }

    function setText(id, text) {
      byId(id).textContent = text;
    }

    function formatDate(value) {
      if (!value) {
        return 'Yok';
      }

      const date = new Date(value);
      return Number.isNaN(date.getTime()) ? String(value) : date.toLocaleString();
    }

    function renderTrustedDevices(devices) {
      const container = byId('trusted-devices');
      container.innerHTML = '';
      if (!devices || devices.length === 0) {
        setState('trusted-state', 'warn', 'Cihaz yok');
        setText('trusted-copy', 'Telefon ilk kez local API kullandiginda burada gorunecek.');
        return;
      }

      const activeCount = devices.filter((device) => !device.revokedAtUtc).length;
      setState('trusted-state', activeCount > 0 ? 'ok' : 'warn', `${activeCount} aktif`);
      setText('trusted-copy', 'Kayip, eski veya tanimadigin cihazlari listeden iptal et.');

      for (const device of devices) {
        const row = document.createElement('div');
        row.className = 'device-row' + (device.revokedAtUtc ? ' revoked' : '');
        const title = document.createElement('strong');
        title.textContent = `${device.deviceName || 'Bilinmeyen cihaz'} (${device.platform || 'Bilinmeyen platform'})`;
        const detail = document.createElement('code');
        detail.textContent = `${device.deviceId} | Son gorulme: ${formatDate(device.lastSeenUtc)}${device.revokedAtUtc ? ' | Iptal: ' + formatDate(device.revokedAtUtc) : ''}`;
        row.appendChild(title);
        row.appendChild(detail);
        if (!device.revokedAtUtc) {
          const button = document.createElement('button');
          button.className = 'button secondary';
          button.type = 'button';
          button.textContent = 'Erisimi iptal et';
          button.addEventListener('click', () => revokeDevice(device.deviceId));
          row.appendChild(button);
        }
        container.appendChild(row);
      }
    }

    async function revokeDevice(deviceId) {
      const apiKey = window.prompt('Bu cihazin erisimini iptal etmek icin PC API anahtarini gir:');
      if (!apiKey) {
        return;
      }

      const response = await fetch(`/api/pairing/devices/${encodeURIComponent(deviceId)}`, {
        method: 'DELETE',
        headers: { 'X-Api-Key': apiKey }
      });
      if (!response.ok) {
        window.alert('Cihaz iptal edilemedi. API anahtarini kontrol et.');
        return;
      }

      await refresh();
    }

    async function refresh() {
      try {
        const response = await fetch('/setup/status', { cache: 'no-store' });
        const data = await response.json();

        setText('device-name', data.deviceName || 'Bilinmiyor');
        setText('local-base-url', data.localBaseUrl || 'Bilinmiyor');
        setText('relay-device-id', data.relayDeviceId || 'Ayarsiz');

        if (data.localPaired && data.pairedDevice) {
          setState('local-state', 'ok', 'Hazir');
          setText('local-copy', `${data.pairedDevice.deviceName} (${data.pairedDevice.platform}) ile ${formatDate(data.pairedDevice.pairedAtUtc)} tarihinde eslesti.`);
        } else {
          setState('local-state', 'warn', 'Bekliyor');
          setText('local-copy', 'Telefon ve PC ayni agdaysa once yerel QR ile eslestirme yap.');
        }

        renderTrustedDevices(data.pairedDevices || []);

        if (data.relayEnabled && data.relayPairingReady) {
          setState('relay-state', 'ok', 'Hazir');
          setText('relay-copy', `Relay QR hazir. Hedef cihaz: ${data.relayDeviceId || 'Bilinmiyor'}.`);
        } else if (data.relayEnabled) {
          setState('relay-state', 'warn', 'Eksik ayar');
          setText('relay-copy', 'Relay acik ama QR olusturmak icin URL, kullanici, sifre veya device ID eksik.');
        } else {
          setState('relay-state', 'warn', 'Kapali');
          setText('relay-copy', 'Uzak erisim kullanilacaksa relay ayarlarini etkinlestir.');
        }

        const relayState = data.relayState || {};
        const tunnel = relayState.tunnel || {};
        const tunnelConnected = relayState.status === 'connected' && tunnel.status === 'connected';
        setText('tunnel-status-detail', `${relayState.status || 'unknown'} / ${tunnel.status || 'unknown'}`);
        setText('tunnel-error-detail', tunnel.lastError || relayState.lastError || 'Yok');

        if (tunnelConnected) {
          setState('tunnel-state', 'ok', 'Bagli');
          setText('tunnel-copy', `Tunnel aktif. Son baglanma: ${formatDate(tunnel.lastConnectedUtc)}.`);
        } else {
          setState('tunnel-state', 'warn', 'Zayif');
          setText('tunnel-copy', 'Tunnel bagli gorunmuyor. Bu durumda Android uzaktan isteklerde 503 gorebilir.');
        }

        if (data.localPaired || tunnelConnected) {
          setState('ready-state', 'ok', 'Kullanilabilir');
          setText('ready-copy', 'Temel baglanti hazir. Ana ekrandan dosya gezme ve sync islerine gecilebilir.');
        } else {
          setState('ready-state', 'warn', 'Kurulum gerekli');
          setText('ready-copy', 'Once yerel eslestirme veya relay tunnel baglantisindan en az birini hazir hale getir.');
        }
      } catch {
        setState('local-state', 'warn', 'Durum alinamadi');
        setState('relay-state', 'warn', 'Durum alinamadi');
        setState('tunnel-state', 'warn', 'Durum alinamadi');
        setState('ready-state', 'warn', 'Durum alinamadi');
      }
    }

    refresh();
    setInterval(refresh, 3000);
  </script>
</body>
</html>
""";
    }
}
