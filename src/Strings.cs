/*
 * Holds the launcher's on-screen text in seven languages and turns a key into the text for the
 * current language. Use sets Language from a saved code or, when there is none, from the Windows
 * display language, and T reads Language again on every lookup. Launcher text is written out as a
 * dictionary initializer. Shop and account text is one pipe-separated string, parsed into a second
 * dictionary the first time a lookup misses the launcher table. The StoreTable columns must follow
 * the order of Languages, or the parse files each text under the wrong code.
 */
namespace Kingpin.Launcher
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    // Every word shown on screen, for each language the launcher supports.
    //
    // A lookup tries the chosen language in the launcher table, then in the shop
    // table, then English in both. A key found nowhere is shown as the key itself.
    public static class Strings
    {
        /// <summary>
        /// The supported codes, seven of them, used in three ways. Use and FromWindows accept only
        /// a code found here, by exact and case-sensitive match. ReadStoreTable creates one
        /// dictionary per code in this order. This order is also the column order of every
        /// StoreTable line. Adding a language means adding its code here, a name at the same index
        /// in LanguageNames, one more column on every StoreTable line, and an entry in Table so its
        /// launcher text does not fall back to English. Reordering the codes without reordering the
        /// columns files every shop text under the wrong language, with no error.
        /// </summary>
        public static readonly string[] Languages = { "en", "de", "es", "fr", "id", "pt-BR", "ru" };
        /// <summary>
        /// Display names that pair with Languages by index, seven each: LanguageNames[i] names
        /// Languages[i]. So index 0 is "English" for "en", index 4 is "Bahasa Indonesia" for "id",
        /// and index 5 is "Português (Brasil)" for "pt-BR". Each name is written in its own
        /// language rather than fetched through T, so it reads the same whatever Language is. The
        /// two arrays have to be kept the same length and order by hand. An entry added to one and
        /// not the other shifts every later pair by one.
        /// </summary>
        public static readonly string[] LanguageNames = { "English", "Deutsch", "Español", "Français", "Bahasa Indonesia", "Português (Brasil)", "Русский" };

        /// <summary>
        /// The code every T call looks up. After any call to Use it is always one of Languages,
        /// because each branch of Use and FromWindows ends in a member of that array. Before Use
        /// runs it is "en", so a T call made earlier returns English. Only Use assigns it, and T
        /// reads it fresh each time without caching results. A later Use therefore changes what
        /// later lookups return. Text already fetched and stored by a caller stays in the language
        /// it was fetched in.
        /// </summary>
        public static string Language { get; private set; } = "en";

        /// <summary>
        /// Worked cases: Use("fr") leaves "fr", Use("pt-BR") leaves "pt-BR", and Use("ja") gives
        /// "en". Use("FR") and Use("pt-br") also give "en", because Array.IndexOf compares strings
        /// exactly, including case, and neither spelling is in Languages. Use(null) and Use("")
        /// both go to FromWindows. The call only assigns the property; nothing is parsed or
        /// reloaded. It can be called again at any time, and the next T call follows the new value.
        /// </summary>
        public static void Use(string lang)
        {
            // An empty lang means "no choice made yet": follow Windows. Anything
            // that isn't one of ours falls back to English rather than showing nothing.
            Language = string.IsNullOrEmpty(lang) ? FromWindows() : (Array.IndexOf(Languages, lang) >= 0 ? lang : "en");
        }

        // What Windows itself is set to. Used until the player has chosen one.
        static string FromWindows()
        {
            // CurrentUICulture is the current thread's user-interface culture, which follows the
            // Windows display language and not the regional format settings. A machine with
            // English menus and German date and number formats therefore comes out as "en" here,
            // not "de".
            var c = CultureInfo.CurrentUICulture;
            // Portuguese has to be caught by name before the two-letter check.
            // TwoLetterISOLanguageName is "pt" for both Brazilian and European Portuguese, and
            // "pt" is not in Languages, which lists "pt-BR". Without this line every Portuguese
            // display language would fall through to English. The prefix test ignores case, so
            // culture names such as "pt-PT", "pt-BR" and "pt-AO" all map to "pt-BR". The invariant
            // culture has an empty Name, so it does not match here.
            if (c.Name.StartsWith("pt", StringComparison.OrdinalIgnoreCase)) return "pt-BR"; // any Portuguese gets Brazil's Portuguese
            // The two-letter ISO language code of the culture, without the region. For example,
            // "de-AT" and "de-CH" both give "de", "es-MX" gives "es", "fr-CA" gives "fr", "id-ID"
            // gives "id" and "ru-RU" gives "ru". This lets every regional variant of a supported
            // language use the one table kept for it.
            var two = c.TwoLetterISOLanguageName;
            // Keeps the code only when Languages has it exactly, so any display language the
            // launcher does not carry gives English. Traces: a Japanese UI gives "ja", which is
            // not found, so the result is "en". The invariant culture gives "iv", also "en". A
            // French Canadian UI gives "fr", which is found, so the result is "fr". The other
            // branches return "pt-BR" or "en", both in Languages. So the method can only return a
            // supported code, and Language never leaves that set.
            return Array.IndexOf(Languages, two) >= 0 ? two : "en";
        }

        // The shop strings, built from StoreTable the first time they are needed.
        static Dictionary<string, Dictionary<string, string>> _store;
        /// <summary>
        /// Shop texts by language code and then by key. This getter is the only route T has to
        /// them. StoreTable is parsed on first use and reused after that, and it is never parsed in
        /// a session whose lookups all hit Table. If ReadStoreTable throws, the exception leaves T
        /// and _store stays null. The next lookup that reaches Store runs the parse again and meets
        /// the same line again.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> Store {
            // The ?? assignment runs ReadStoreTable only while _store is null and stores what it
            // returns. Later reads hand back the same dictionaries without touching StoreTable.
            // The field is assigned only after the parse returns, so a half-built table is never
            // cached. A parse that throws leaves the field null.
            get { return _store ?? (_store = ReadStoreTable()); }
        }

        // One line per key: the key, then one column per language, in the order of Languages.
        const string StoreTable =
@"
tab.play|PLAY|SPIELEN|JUGAR|JOUER|MAIN|JOGAR|ИГРАТЬ
tab.store|STORE|SHOP|TIENDA|BOUTIQUE|TOKO|LOJA|МАГАЗИН
acct.signin|Sign in|Anmelden|Iniciar sesión|Se connecter|Masuk|Entrar|Войти
acct.signout|Sign out|Abmelden|Cerrar sesión|Se déconnecter|Keluar|Sair|Выйти
acct.as|Signed in as {0}|Angemeldet als {0}|Sesión iniciada como {0}|Connecté en tant que {0}|Masuk sebagai {0}|Conectado como {0}|Вы вошли как {0}
acct.hq|HQ {0}|HQ {0}|HQ {0}|QG {0}|HQ {0}|QG {0}|Штаб {0}
signin.title|Sign in|Anmelden|Iniciar sesión|Connexion|Masuk|Entrar|Вход
signin.sub|Same account as the game and the web shop. We'll email you a code.|Dasselbe Konto wie im Spiel und im Web-Shop. Wir schicken dir einen Code per E-Mail.|La misma cuenta que en el juego y la tienda web. Te enviaremos un código por correo.|Le même compte que dans le jeu et la boutique web. On t'envoie un code par e-mail.|Akun yang sama dengan game dan toko web. Kami kirim kode lewat email.|A mesma conta do jogo e da loja web. Vamos enviar um código por e-mail.|Тот же аккаунт, что в игре и веб-магазине. Мы пришлём код на почту.
signin.email|EMAIL|E-MAIL|CORREO|E-MAIL|EMAIL|E-MAIL|ПОЧТА
signin.send|Send code|Code senden|Enviar código|Envoyer le code|Kirim kode|Enviar código|Отправить код
signin.code|CODE FROM THE EMAIL|CODE AUS DER E-MAIL|CÓDIGO DEL CORREO|CODE REÇU PAR E-MAIL|KODE DARI EMAIL|CÓDIGO DO E-MAIL|КОД ИЗ ПИСЬМА
signin.go|Sign in|Anmelden|Entrar|Se connecter|Masuk|Entrar|Войти
signin.resend|Send again|Erneut senden|Enviar otra vez|Renvoyer|Kirim lagi|Enviar de novo|Отправить снова
signin.wait|Send again in {0} s|Erneut senden in {0} s|Reenviar en {0} s|Renvoyer dans {0} s|Kirim lagi dalam {0} dtk|Reenviar em {0} s|Повторно через {0} с
signin.sent|Code sent to {0}.|Code gesendet an {0}.|Código enviado a {0}.|Code envoyé à {0}.|Kode dikirim ke {0}.|Código enviado para {0}.|Код отправлен на {0}.
signin.bademail|Type your email.|Gib deine E-Mail ein.|Escribe tu correo.|Saisis ton e-mail.|Ketik emailmu.|Digite seu e-mail.|Введите почту.
signin.badcode|Type the 6-digit code.|Gib den 6-stelligen Code ein.|Escribe el código de 6 cifras.|Saisis le code à 6 chiffres.|Ketik kode 6 digit.|Digite o código de 6 dígitos.|Введите 6-значный код.
store.title|Store|Shop|Tienda|Boutique|Toko|Loja|Магазин
store.hq|At your HQ {0}: amounts grow with your HQ|Bei deinem HQ {0}: Mengen wachsen mit deinem HQ|Con tu Cuartel {0}: las cantidades crecen con él|Avec ton QG {0} : les quantités grandissent avec lui|Di Markas {0}: jumlah naik seiring Markas|Com seu QG {0}: as quantidades crescem com ele|При штабе {0}: количество растёт со штабом
store.scales|Scales with your HQ|Wächst mit deinem HQ|Crece con tu Cuartel|Grandit avec ton QG|Naik seiring Markasmu|Cresce com seu QG|Растёт вместе со штабом
store.week|Up to {0} a week|Bis zu {0} pro Woche|Hasta {0} por semana|Jusqu'à {0} par semaine|Hingga {0} per minggu|Até {0} por semana|До {0} в неделю
store.balance|{0} Kingpin Tokens|{0} Kingpin Tokens|{0} Kingpin Tokens|{0} Kingpin Tokens|{0} Kingpin Tokens|{0} Kingpin Tokens|{0} Kingpin Tokens
store.signin|Sign in to buy Kingpin Tokens and memberships. Same account as the game.|Melde dich an, um Kingpin Tokens und Mitgliedschaften zu kaufen. Dasselbe Konto wie im Spiel.|Inicia sesión para comprar Kingpin Tokens y membresías. La misma cuenta que en el juego.|Connecte-toi pour acheter des Kingpin Tokens et des abonnements. Le même compte que dans le jeu.|Masuk untuk membeli Kingpin Tokens dan keanggotaan. Akun yang sama dengan game.|Entre para comprar Kingpin Tokens e assinaturas. A mesma conta do jogo.|Войдите, чтобы покупать Kingpin Tokens и подписки. Тот же аккаунт, что в игре.
store.loading|Loading the store...|Shop wird geladen...|Cargando la tienda...|Chargement de la boutique...|Memuat toko...|Carregando a loja...|Загрузка магазина...
store.closed|The store isn't open yet. You can look around.|Der Shop ist noch nicht geöffnet. Du kannst dich umsehen.|La tienda aún no está abierta. Puedes echar un vistazo.|La boutique n'est pas encore ouverte. Tu peux regarder.|Toko belum buka. Kamu bisa melihat-lihat.|A loja ainda não abriu. Você pode dar uma olhada.|Магазин ещё не открыт. Можно посмотреть.
store.error|Couldn't load the store: {0}|Shop konnte nicht geladen werden: {0}|No se pudo cargar la tienda: {0}|Impossible de charger la boutique : {0}|Toko gagal dimuat: {0}|Não foi possível carregar a loja: {0}|Не удалось загрузить магазин: {0}
store.tokens|KINGPIN TOKENS|KINGPIN TOKENS|KINGPIN TOKENS|KINGPIN TOKENS|KINGPIN TOKENS|KINGPIN TOKENS|KINGPIN TOKENS
store.subs|MEMBERSHIPS|MITGLIEDSCHAFTEN|MEMBRESÍAS|ABONNEMENTS|KEANGGOTAAN|ASSINATURAS|ПОДПИСКИ
store.packs|PACKS|PAKETE|PACKS|PACKS|PAKET|PACOTES|НАБОРЫ
store.bonus|+{0}% bonus|+{0}% Bonus|+{0}% extra|+{0}% bonus|bonus +{0}%|+{0}% bônus|+{0}% бонус
store.buy|Buy {0}|Kaufen {0}|Comprar {0}|Acheter {0}|Beli {0}|Comprar {0}|Купить {0}
store.use|Use {0} Tokens|{0} Tokens einsetzen|Usar {0} Tokens|Utiliser {0} Tokens|Pakai {0} Tokens|Usar {0} Tokens|Потратить {0} Tokens
store.about|about {0}|etwa {0}|unos {0}|environ {0}|sekitar {0}|cerca de {0}|около {0}
store.offer|Picked for you: 10% off|Für dich ausgesucht: 10 % Rabatt|Elegido para ti: 10 % de descuento|Choisi pour toi : 10 % de réduction|Dipilih untukmu: diskon 10%|Escolhido para você: 10% de desconto|Подобрано для тебя: скидка 10%
store.usually|Usually {0} Tokens · until {1}|Sonst {0} Tokens · bis {1}|Normalmente {0} Tokens · hasta {1}|D'habitude {0} Tokens · jusqu'au {1}|Biasanya {0} Tokens · sampai {1}|Normalmente {0} Tokens · até {1}|Обычно {0} Tokens · до {1}
store.random|Random items: odds below|Zufällige Inhalte: Chancen unten|Objetos aleatorios: probabilidades abajo|Objets aléatoires : chances ci-dessous|Item acak: peluang di bawah|Itens aleatórios: chances abaixo|Случайные предметы: шансы ниже
store.inside|What's inside|Was drin ist|Qué incluye|Contenu|Isi|O que vem|Что внутри
store.more|Show all|Alles zeigen|Ver todo|Tout voir|Lihat semua|Ver tudo|Показать всё
store.age.title|Confirm you're 18 or over|Bestätige, dass du 18 oder älter bist|Confirma que tienes 18 años o más|Confirme que tu as 18 ans ou plus|Konfirmasi usiamu 18 tahun ke atas|Confirme que você tem 18 anos ou mais|Подтвердите, что вам 18 или больше
store.age.text|The store sells to adults only.|Der Shop verkauft nur an Erwachsene.|La tienda solo vende a adultos.|La boutique ne vend qu'aux adultes.|Toko hanya menjual kepada orang dewasa.|A loja vende apenas para adultos.|Магазин продаёт только взрослым.
store.age.box|I'm 18 or over|Ich bin 18 oder älter|Tengo 18 años o más|J'ai 18 ans ou plus|Usiaku 18 tahun ke atas|Tenho 18 anos ou mais|Мне 18 или больше
store.age.go|Confirm|Bestätigen|Confirmar|Confirmer|Konfirmasi|Confirmar|Подтвердить
store.sub.subscribe|Subscribe {0}|Abonnieren {0}|Suscribirse {0}|S'abonner {0}|Langganan {0}|Assinar {0}|Подписаться {0}
store.sub.active|Active · renews {0}|Aktiv · verlängert sich am {0}|Activa · se renueva el {0}|Actif · renouvelé le {0}|Aktif · diperpanjang {0}|Ativa · renova em {0}|Активна · продление {0}
store.sub.ending|Ends {0}|Endet am {0}|Termina el {0}|Se termine le {0}|Berakhir {0}|Termina em {0}|Закончится {0}
store.sub.manage|Card and invoices|Karte und Rechnungen|Tarjeta y facturas|Carte et factures|Kartu dan tagihan|Cartão e faturas|Карта и счета
store.sub.cancel|Cancel|Kündigen|Cancelar|Résilier|Batalkan|Cancelar|Отменить
store.sub.resume|Keep it|Behalten|Mantener|La garder|Lanjutkan|Manter|Оставить
buy.qty|HOW MANY|WIE VIELE|CUÁNTOS|COMBIEN|BERAPA|QUANTOS|СКОЛЬКО
buy.total|Total {0}|Gesamt {0}|Total {0}|Total {0}|Total {0}|Total {0}|Итого {0}
buy.pay|Pay {0} in your browser|{0} im Browser bezahlen|Pagar {0} en el navegador|Payer {0} dans le navigateur|Bayar {0} di browser|Pagar {0} no navegador|Оплатить {0} в браузере
buy.paynote|You pay on Stripe's secure page in your browser. The launcher never sees your card.|Du bezahlst auf der sicheren Stripe-Seite im Browser. Der Launcher sieht deine Karte nie.|Pagas en la página segura de Stripe en tu navegador. El launcher nunca ve tu tarjeta.|Tu paies sur la page sécurisée de Stripe dans ton navigateur. Le launcher ne voit jamais ta carte.|Kamu membayar di halaman aman Stripe di browser. Launcher tidak pernah melihat kartumu.|Você paga na página segura da Stripe no navegador. O launcher nunca vê seu cartão.|Оплата на защищённой странице Stripe в браузере. Лаунчер не видит вашу карту.
buy.consent|I agree|Ich stimme zu|Acepto|J'accepte|Saya setuju|Concordo|Я согласен
buy.pending|Finish paying in your browser|Schließ die Zahlung im Browser ab|Termina el pago en tu navegador|Termine le paiement dans ton navigateur|Selesaikan pembayaran di browser|Conclua o pagamento no navegador|Завершите оплату в браузере
buy.pending.t|It shows here as soon as it's done.|Sobald es fertig ist, siehst du es hier.|Aparecerá aquí en cuanto termine.|Ça s'affiche ici dès que c'est fait.|Akan muncul di sini begitu selesai.|Aparece aqui assim que terminar.|Результат появится здесь сразу после оплаты.
buy.reopen|Open the payment page again|Zahlungsseite erneut öffnen|Abrir otra vez la página de pago|Rouvrir la page de paiement|Buka lagi halaman pembayaran|Abrir a página de pagamento de novo|Открыть страницу оплаты снова
buy.cancelorder|Cancel order|Bestellung abbrechen|Cancelar pedido|Annuler la commande|Batalkan pesanan|Cancelar pedido|Отменить заказ
buy.delivered|Delivered to your game|In dein Spiel geliefert|Entregado en tu juego|Livré dans ton jeu|Terkirim ke game-mu|Entregue no seu jogo|Доставлено в игру
buy.expired|The payment page closed without paying. Nothing was charged.|Die Zahlungsseite wurde ohne Zahlung geschlossen. Nichts wurde abgebucht.|La página de pago se cerró sin pagar. No se cobró nada.|La page de paiement s'est fermée sans paiement. Rien n'a été débité.|Halaman pembayaran ditutup tanpa bayar. Tidak ada tagihan.|A página de pagamento fechou sem pagar. Nada foi cobrado.|Страница оплаты закрыта без оплаты. Деньги не списаны.
buy.refused|The order was refused: {0}|Die Bestellung wurde abgelehnt: {0}|El pedido fue rechazado: {0}|La commande a été refusée : {0}|Pesanan ditolak: {0}|O pedido foi recusado: {0}|Заказ отклонён: {0}
buy.refunded|This order was refunded.|Diese Bestellung wurde erstattet.|Este pedido fue reembolsado.|Cette commande a été remboursée.|Pesanan ini dikembalikan dananya.|Este pedido foi reembolsado.|Этот заказ возвращён.
buy.timeout|Still waiting. If you paid, it arrives in your game by itself.|Noch nicht da. Wenn du bezahlt hast, kommt es von selbst ins Spiel.|Aún esperando. Si pagaste, llegará solo a tu juego.|Toujours en attente. Si tu as payé, ça arrivera tout seul dans ton jeu.|Masih menunggu. Jika sudah bayar, akan masuk ke game dengan sendirinya.|Ainda esperando. Se você pagou, chega sozinho no jogo.|Всё ещё ждём. Если вы оплатили, покупка придёт в игру сама.
buy.close|Close|Schließen|Cerrar|Fermer|Tutup|Fechar|Закрыть
buy.spend.title|Use {0} Tokens on {1}?|{0} Tokens für {1} einsetzen?|¿Usar {0} Tokens en {1}?|Utiliser {0} Tokens pour {1} ?|Pakai {0} Tokens untuk {1}?|Usar {0} Tokens em {1}?|Потратить {0} Tokens на {1}?
buy.sub.title|Subscribe to {0}|{0} abonnieren|Suscribirse a {0}|S'abonner à {0}|Langganan {0}|Assinar {0}|Подписка: {0}
buy.sub.go|Subscribe in your browser|Im Browser abonnieren|Suscribirse en el navegador|S'abonner dans le navigateur|Langganan di browser|Assinar no navegador|Оформить в браузере
buy.cancel.title|Cancel {0}?|{0} kündigen?|¿Cancelar {0}?|Résilier {0} ?|Batalkan {0}?|Cancelar {0}?|Отменить {0}?
buy.cancel.t|It keeps running until {0}, then stops. No more charges.|Es läuft bis {0} weiter und endet dann. Keine weiteren Abbuchungen.|Sigue activa hasta el {0} y luego se detiene. Sin más cobros.|Il continue jusqu'au {0}, puis s'arrête. Plus aucun prélèvement.|Tetap berjalan sampai {0}, lalu berhenti. Tidak ada tagihan lagi.|Continua até {0} e depois para. Sem mais cobranças.|Работает до {0}, затем отключится. Больше никаких списаний.

store.payback.banner|Beta bonus: 2× back in Kingpin Tokens at full release|Beta-Bonus: 2× zurück in Kingpin Tokens zum Vollstart|Bonus de la beta: 2× de vuelta en Kingpin Tokens en el lanzamiento completo|Bonus bêta : 2× rendu en Kingpin Tokens à la sortie complète|Bonus beta: kembali 2× dalam Kingpin Tokens saat rilis penuh|Bônus do beta: 2× de volta em Kingpin Tokens no lançamento completo|Бонус беты: 2× назад в Kingpin Tokens при полном запуске

store.payback.terms|Each beta payment that is paid and kept comes back doubled, to the account that signs in with the same email. Refunded or charged-back payments, gifts and packs bought with Tokens don't count.|Jede bezahlte und behaltene Beta-Zahlung kommt doppelt zurück, auf das Konto, das sich mit derselben E-Mail anmeldet. Erstattete oder zurückgebuchte Zahlungen, Geschenke und mit Tokens gekaufte Pakete zählen nicht.|Cada pago de la beta pagado y conservado vuelve duplicado, a la cuenta que inicia sesión con el mismo correo. No cuentan los pagos reembolsados o con contracargo, los regalos ni los packs comprados con Tokens.|Chaque paiement bêta payé et conservé revient doublé, sur le compte connecté avec le même e-mail. Les paiements remboursés ou contestés, les cadeaux et les packs achetés avec des Tokens ne comptent pas.|Setiap pembayaran beta yang dibayar dan tidak dibatalkan kembali dua kali lipat, ke akun yang masuk dengan email yang sama. Pembayaran yang dikembalikan atau di-chargeback, hadiah, dan paket yang dibeli dengan Tokens tidak dihitung.|Cada pagamento do beta pago e mantido volta em dobro, para a conta que entra com o mesmo e-mail. Pagamentos reembolsados ou contestados, presentes e pacotes comprados com Tokens não contam.|Каждый оплаченный и не отменённый платёж в бете вернётся вдвойне на аккаунт, который входит с той же почтой. Возвращённые и оспоренные платежи, подарки и наборы, купленные за Tokens, не считаются.

store.payback.how|How it works|So funktioniert's|Cómo funciona|Comment ça marche|Cara kerjanya|Como funciona|Как это работает
store.payback.card|Beta bonus: {0} Kingpin Tokens back at full release|Beta-Bonus: {0} Kingpin Tokens zurück zum Vollstart|Bonus de la beta: {0} Kingpin Tokens de vuelta en el lanzamiento|Bonus bêta : {0} Kingpin Tokens rendus à la sortie complète|Bonus beta: {0} Kingpin Tokens kembali saat rilis penuh|Bônus do beta: {0} Kingpin Tokens de volta no lançamento|Бонус беты: {0} Kingpin Tokens назад при полном запуске
store.payback.each|Beta bonus: each payment adds {0} Kingpin Tokens at full release|Beta-Bonus: jede Zahlung bringt {0} Kingpin Tokens zum Vollstart|Bonus de la beta: cada pago suma {0} Kingpin Tokens en el lanzamiento|Bonus bêta : chaque paiement rapporte {0} Kingpin Tokens à la sortie complète|Bonus beta: tiap pembayaran menambah {0} Kingpin Tokens saat rilis penuh|Bônus do beta: cada pagamento soma {0} Kingpin Tokens no lançamento|Бонус беты: каждый платёж даёт {0} Kingpin Tokens при полном запуске
buy.payback|This purchase: {0} → you'll get {1} Kingpin Tokens at full release.|Dieser Kauf: {0} → du bekommst {1} Kingpin Tokens zum Vollstart.|Esta compra: {0} → recibirás {1} Kingpin Tokens en el lanzamiento completo.|Cet achat : {0} → tu recevras {1} Kingpin Tokens à la sortie complète.|Pembelian ini: {0} → kamu dapat {1} Kingpin Tokens saat rilis penuh.|Esta compra: {0} → você recebe {1} Kingpin Tokens no lançamento completo.|Эта покупка: {0} → вы получите {1} Kingpin Tokens при полном запуске.
buy.payback.each|Each payment: {0} → you'll get {1} Kingpin Tokens at full release.|Jede Zahlung: {0} → du bekommst {1} Kingpin Tokens zum Vollstart.|Cada pago: {0} → recibirás {1} Kingpin Tokens en el lanzamiento completo.|Chaque paiement : {0} → tu recevras {1} Kingpin Tokens à la sortie complète.|Tiap pembayaran: {0} → kamu dapat {1} Kingpin Tokens saat rilis penuh.|Cada pagamento: {0} → você recebe {1} Kingpin Tokens no lançamento completo.|Каждый платёж: {0} → вы получите {1} Kingpin Tokens при полном запуске.
buy.payback.done|Beta bonus: you'll get {0} Kingpin Tokens at full release.|Beta-Bonus: du bekommst {0} Kingpin Tokens zum Vollstart.|Bonus de la beta: recibirás {0} Kingpin Tokens en el lanzamiento completo.|Bonus bêta : tu recevras {0} Kingpin Tokens à la sortie complète.|Bonus beta: kamu dapat {0} Kingpin Tokens saat rilis penuh.|Bônus do beta: você recebe {0} Kingpin Tokens no lançamento completo.|Бонус беты: вы получите {0} Kingpin Tokens при полном запуске.
buy.c.age|I am 18 or older.|Ich bin 18 Jahre oder älter.|Tengo 18 años o más.|J'ai 18 ans ou plus.|Saya berusia 18 tahun atau lebih.|Tenho 18 anos ou mais.|Мне 18 лет или больше.
buy.c.refunds|I understand there are no refunds once delivered, except where the law gives me one (for example if it never arrives), and that a chargeback removes the items and suspends the account.|Ich verstehe, dass es nach der Lieferung keine Erstattung gibt, außer wenn das Gesetz mir eine gibt (zum Beispiel wenn nichts ankommt), und dass eine Rückbuchung die Inhalte entfernt und das Konto sperrt.|Entiendo que no hay reembolsos una vez entregado, salvo cuando la ley me da uno (por ejemplo, si nunca llega), y que un contracargo quita los objetos y suspende la cuenta.|Je comprends qu'il n'y a pas de remboursement une fois livré, sauf quand la loi m'en donne un (par exemple si rien n'arrive), et qu'une contestation de paiement retire les objets et suspend le compte.|Saya paham tidak ada pengembalian dana setelah terkirim, kecuali jika hukum memberi saya hak itu (misalnya jika tidak pernah sampai), dan chargeback menghapus item serta menangguhkan akun.|Entendo que não há reembolso depois da entrega, exceto quando a lei me dá um (por exemplo, se nunca chegar), e que uma contestação remove os itens e suspende a conta.|Я понимаю, что после доставки возврата нет, кроме случаев, когда его даёт закон (например, если покупка не пришла), а оспаривание платежа удаляет предметы и блокирует аккаунт.
buy.c.beta|I understand this is a beta: progress is wiped at full release, and this purchase comes back doubled, as Kingpin Tokens, on the account with my email (not if it's refunded or charged back). I agree to the Terms of Sale.|Ich verstehe, dass dies eine Beta ist: Der Fortschritt wird zum Vollstart gelöscht, und dieser Kauf kommt doppelt als Kingpin Tokens auf das Konto mit meiner E-Mail zurück (nicht, wenn er erstattet oder zurückgebucht wird). Ich stimme den Verkaufsbedingungen zu.|Entiendo que esto es una beta: el progreso se borra en el lanzamiento completo, y esta compra vuelve duplicada, en Kingpin Tokens, a la cuenta con mi correo (salvo si se reembolsa o tiene contracargo). Acepto las Condiciones de venta.|Je comprends que c'est une bêta : la progression est effacée à la sortie complète, et cet achat revient doublé, en Kingpin Tokens, sur le compte avec mon e-mail (sauf s'il est remboursé ou contesté). J'accepte les Conditions de vente.|Saya paham ini beta: progres dihapus saat rilis penuh, dan pembelian ini kembali dua kali lipat dalam Kingpin Tokens ke akun dengan email saya (kecuali jika dikembalikan atau di-chargeback). Saya menyetujui Syarat Penjualan.|Entendo que isto é um beta: o progresso é apagado no lançamento completo, e esta compra volta em dobro, em Kingpin Tokens, na conta com meu e-mail (exceto se for reembolsada ou contestada). Aceito os Termos de venda.|Я понимаю, что это бета: прогресс сбрасывается при полном запуске, а эта покупка вернётся вдвойне в Kingpin Tokens на аккаунт с моей почтой (если её не вернут и не оспорят). Я принимаю Условия продажи.
buy.c.beta.sub|I understand this is a beta: progress is wiped at full release, and each payment comes back doubled, as Kingpin Tokens, on the account with my email (not if it's refunded or charged back). I agree to the Terms of Sale.|Ich verstehe, dass dies eine Beta ist: Der Fortschritt wird zum Vollstart gelöscht, und jede Zahlung kommt doppelt als Kingpin Tokens auf das Konto mit meiner E-Mail zurück (nicht, wenn sie erstattet oder zurückgebucht wird). Ich stimme den Verkaufsbedingungen zu.|Entiendo que esto es una beta: el progreso se borra en el lanzamiento completo, y cada pago vuelve duplicado, en Kingpin Tokens, a la cuenta con mi correo (salvo si se reembolsa o tiene contracargo). Acepto las Condiciones de venta.|Je comprends que c'est une bêta : la progression est effacée à la sortie complète, et chaque paiement revient doublé, en Kingpin Tokens, sur le compte avec mon e-mail (sauf s'il est remboursé ou contesté). J'accepte les Conditions de vente.|Saya paham ini beta: progres dihapus saat rilis penuh, dan setiap pembayaran kembali dua kali lipat dalam Kingpin Tokens ke akun dengan email saya (kecuali jika dikembalikan atau di-chargeback). Saya menyetujui Syarat Penjualan.|Entendo que isto é um beta: o progresso é apagado no lançamento completo, e cada pagamento volta em dobro, em Kingpin Tokens, na conta com meu e-mail (exceto se for reembolsado ou contestado). Aceito os Termos de venda.|Я понимаю, что это бета: прогресс сбрасывается при полном запуске, а каждый платёж вернётся вдвойне в Kingpin Tokens на аккаунт с моей почтой (если его не вернут и не оспорят). Я принимаю Условия продажи.
buy.terms|Terms of Sale|Verkaufsbedingungen|Condiciones de venta|Conditions de vente|Syarat Penjualan|Termos de venda|Условия продажи
buy.sub.renews|Renews automatically at this price until you cancel. Cancel any time, here or in the game: it stops at the end of the period you paid for. Before each renewal you get an email with the date and the price (from us or our payment provider, Stripe).|Verlängert sich automatisch zu diesem Preis, bis du kündigst. Kündigen jederzeit, hier oder im Spiel: Es endet mit dem bezahlten Zeitraum. Vor jeder Verlängerung bekommst du eine E-Mail mit Datum und Preis (von uns oder unserem Zahlungsanbieter Stripe).|Se renueva sola a este precio hasta que la canceles. Cancela cuando quieras, aquí o en el juego: termina al final del periodo pagado. Antes de cada renovación recibes un correo con la fecha y el precio (de nosotros o de nuestro proveedor de pagos, Stripe).|Se renouvelle automatiquement à ce prix jusqu'à résiliation. Résilie quand tu veux, ici ou dans le jeu : ça s'arrête à la fin de la période payée. Avant chaque renouvellement, tu reçois un e-mail avec la date et le prix (de notre part ou de notre prestataire de paiement, Stripe).|Diperpanjang otomatis dengan harga ini sampai kamu membatalkan. Batalkan kapan saja, di sini atau di game: berhenti di akhir periode yang sudah dibayar. Sebelum tiap perpanjangan kamu mendapat email berisi tanggal dan harga (dari kami atau penyedia pembayaran kami, Stripe).|Renova automaticamente por este preço até você cancelar. Cancele quando quiser, aqui ou no jogo: termina no fim do período pago. Antes de cada renovação você recebe um e-mail com a data e o preço (nosso ou do nosso provedor de pagamento, Stripe).|Продлевается автоматически по этой цене, пока вы не отмените. Отменить можно когда угодно, здесь или в игре: подписка закончится в конце оплаченного периода. Перед каждым продлением вы получите письмо с датой и ценой (от нас или от нашего платёжного провайдера Stripe).
buy.badlink|The payment link looked wrong, so it wasn't opened.|Der Zahlungslink sah falsch aus und wurde nicht geöffnet.|El enlace de pago parecía incorrecto y no se abrió.|Le lien de paiement semblait incorrect, il n'a pas été ouvert.|Tautan pembayaran tampak salah, jadi tidak dibuka.|O link de pagamento parecia errado e não foi aberto.|Ссылка на оплату выглядела неверной и не была открыта.
";

        /// <summary>
        /// Six short promotional lines, hype.1 to hype.6, in the current language. The keys and
        /// their count are fixed in this property. A hype.7 added to Table only appears once it is
        /// also listed in the array below. Callers that cycle through the lines can rely on exactly
        /// six entries, whatever the language.
        /// </summary>
        public static string[] Taglines {
            // Builds a fresh array on every read, running six lookups through T. Each read
            // reflects Language at that moment, and a caller may change or keep the returned array
            // without affecting the next read. T falls back to English and then to the key itself.
            // So a language missing one of these keys shows that line in English, and a key
            // missing everywhere shows as its raw name, such as "hype.4". Reading the property in
            // a loop repeats all six lookups each time.
            get { return new[] { T("hype.1"), T("hype.2"), T("hype.3"), T("hype.4"), T("hype.5"), T("hype.6") }; }
        }

        // English is the fallback for any key a language lacks.
        static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>> {
            ["en"] = new Dictionary<string, string> {
                ["setup.tagline"] = "Run the city. Rule the night.",
                ["setup.sub"] = "A noir mafia strategy game. Build your Family. Take the harbour.",
                ["setup.folder"] = "Install to",
                ["setup.change"] = "Change",
                ["setup.desktop"] = "Desktop shortcut",
                ["setup.source"] = "Tell us which link brought you here (no personal data)",
                ["setup.source.tip"] = "Sends only the code in this installer's file name (for example a video's code), so we can count which links bring players. See Privacy.",
                ["setup.install"] = "INSTALL",
                ["setup.agree"] = "By installing you agree to the Terms and the Privacy Policy.",
                ["setup.terms"] = "Terms",
                ["setup.privacy"] = "Privacy",
                ["setup.size"] = "Download: about {0}",
                ["setup.installing"] = "Installing Kingpin Legacy",
                ["setup.done"] = "You're in.",
                ["setup.done.sub"] = "The city is waiting. Your Family needs a boss.",
                ["setup.play"] = "PLAY NOW",
                ["setup.close"] = "Close",
                ["setup.fail"] = "Install failed: {0}",
                ["hype.1"] = "Every night, the city changes hands.",
                ["hype.2"] = "From a back room to an empire.",
                ["hype.3"] = "Brawlers. Shooters. Drivers. Pick your crew.",
                ["hype.4"] = "Raid rivals. Hold the street.",
                ["hype.5"] = "Join a Family. Take the city together.",
                ["hype.6"] = "The harbour remembers who runs it.",
                ["feat.build"] = "BUILD",
                ["feat.build.t"] = "Grow your turf block by block.",
                ["feat.fight"] = "FIGHT",
                ["feat.fight.t"] = "Lead your heroes into street battles.",
                ["feat.rule"] = "RULE",
                ["feat.rule.t"] = "Team up with a Family and own the city.",
                ["music"] = "Music",
                ["btn.play"] = "PLAY",
                ["btn.install"] = "INSTALL",
                ["btn.update"] = "UPDATE",
                ["btn.running"] = "RUNNING",
                ["btn.retry"] = "RETRY",
                ["btn.wait"] = "PLEASE WAIT",
                ["btn.cancel"] = "Cancel",
                ["btn.playanyway"] = "Play this version",
                ["status.checking"] = "Checking for updates...",
                ["status.ready"] = "Ready to play",
                ["status.update"] = "Update {0} available",
                ["status.updatesize"] = "Update size: {0}",
                ["status.required"] = "Update {0} needed to play",
                ["status.offline"] = "Offline. You can still play this version.",
                ["status.nocheck"] = "Couldn't check for updates. You can still play this version.",
                ["status.offline_none"] = "Can't reach the server. Check your connection and try again.",
                ["status.notinstalled"] = "Not installed yet",
                ["status.failed"] = "Something went wrong: {0}",
                ["status.running"] = "The game is running",
                ["status.updated"] = "Updated to {0}",
                ["status.repaired"] = "Repair done: {0} file(s) fixed",
                ["status.allgood"] = "All files are fine",
                ["status.cancelled"] = "Cancelled. It picks up where it stopped next time.",
                ["step.download"] = "Downloading {0}",
                ["step.unpack"] = "Unpacking",
                ["step.swap"] = "Installing",
                ["step.verify"] = "Checking files",
                ["step.repair"] = "Repairing {0} file(s)",
                ["step.move"] = "Moving the game",
                ["step.selfupdate"] = "Updating the launcher to {0}",
                ["prog.of"] = "{0} of {1}",
                ["prog.speed"] = "{0}/s",
                ["prog.left"] = "{0} left",
                ["err.space"] = "Not enough disk space ({0} needed)",
                ["err.offline"] = "Can't reach the update server.",
                ["err.running"] = "Close the game first, then try again.",
                ["err.notempty"] = "Pick an empty folder.",
                ["news.title"] = "NEWS",
                ["news.empty"] = "No news yet. Check back soon.",
                ["news.more"] = "Read more",
                ["nav.website"] = "Website",
                ["nav.support"] = "Support",
                ["settings.title"] = "Settings",
                ["settings.folder"] = "Game folder",
                ["settings.move"] = "Move",
                ["settings.limit"] = "Download limit",
                ["settings.unlimited"] = "No limit",
                ["settings.startup"] = "Start with Windows",
                ["settings.autoupdate"] = "Update automatically",
                ["settings.onplay"] = "When the game starts",
                ["onplay.minimize"] = "Minimise the launcher",
                ["onplay.close"] = "Close the launcher",
                ["onplay.stay"] = "Keep it open",
                ["settings.language"] = "Language",
                ["settings.repair"] = "Verify and repair",
                ["settings.logs"] = "Game logs",
                ["settings.launcherlogs"] = "Launcher logs",
                ["settings.uninstall"] = "Uninstall",
                ["settings.done"] = "Done",
                ["settings.restart"] = "Restart the launcher to change the language.",
                ["ver.game"] = "Game {0}",
                ["ver.launcher"] = "Launcher {0}",
                ["uninstall.title"] = "Uninstall Kingpin Legacy?",
                ["uninstall.keep"] = "Keep my saved game (recommended)",
                ["uninstall.go"] = "Uninstall",
                ["uninstall.done"] = "Kingpin Legacy was removed.",
                ["folder.pick"] = "Choose a folder for Kingpin Legacy",
            },
            ["de"] = new Dictionary<string, string> {
                ["setup.tagline"] = "Beherrsche die Stadt. Regiere die Nacht.",
                ["setup.sub"] = "Ein Noir-Mafia-Strategiespiel. Bau deine Familie auf. Erobere den Hafen.",
                ["setup.folder"] = "Installieren nach",
                ["setup.change"] = "Ändern",
                ["setup.desktop"] = "Desktop-Verknüpfung",
                ["setup.source"] = "Sag uns, über welchen Link du gekommen bist (keine persönlichen Daten)",
                ["setup.source.tip"] = "Sendet nur den Code im Dateinamen dieses Installers (zum Beispiel den Code eines Videos), damit wir zählen können, welche Links Spieler bringen. Siehe Datenschutz.",
                ["setup.install"] = "INSTALLIEREN",
                ["setup.agree"] = "Mit der Installation stimmst du den Nutzungsbedingungen und der Datenschutzerklärung zu.",
                ["setup.terms"] = "Bedingungen",
                ["setup.privacy"] = "Datenschutz",
                ["setup.size"] = "Download: etwa {0}",
                ["setup.installing"] = "Kingpin Legacy wird installiert",
                ["setup.done"] = "Du bist drin.",
                ["setup.done.sub"] = "Die Stadt wartet. Deine Familie braucht einen Boss.",
                ["setup.play"] = "JETZT SPIELEN",
                ["setup.close"] = "Schließen",
                ["setup.fail"] = "Installation fehlgeschlagen: {0}",
                ["hype.1"] = "Jede Nacht wechselt die Stadt den Besitzer.",
                ["hype.2"] = "Vom Hinterzimmer zum Imperium.",
                ["hype.3"] = "Schläger. Schützen. Fahrer. Wähl deine Crew.",
                ["hype.4"] = "Überfalle Rivalen. Halte die Straße.",
                ["hype.5"] = "Tritt einer Familie bei. Erobert die Stadt gemeinsam.",
                ["hype.6"] = "Der Hafen vergisst nicht, wer ihn regiert.",
                ["feat.build"] = "BAUEN",
                ["feat.build.t"] = "Erweitere dein Revier Block für Block.",
                ["feat.fight"] = "KÄMPFEN",
                ["feat.fight.t"] = "Führe deine Helden in Straßenkämpfe.",
                ["feat.rule"] = "HERRSCHEN",
                ["feat.rule.t"] = "Verbünde dich mit einer Familie und beherrsche die Stadt.",
                ["music"] = "Musik",
                ["btn.play"] = "SPIELEN",
                ["btn.install"] = "INSTALLIEREN",
                ["btn.update"] = "AKTUALISIEREN",
                ["btn.running"] = "LÄUFT",
                ["btn.retry"] = "NOCHMAL",
                ["btn.wait"] = "BITTE WARTEN",
                ["btn.cancel"] = "Abbrechen",
                ["btn.playanyway"] = "Diese Version spielen",
                ["status.checking"] = "Suche nach Updates...",
                ["status.ready"] = "Bereit zum Spielen",
                ["status.update"] = "Update {0} verfügbar",
                ["status.updatesize"] = "Updategröße: {0}",
                ["status.required"] = "Update {0} zum Spielen nötig",
                ["status.offline"] = "Offline. Du kannst diese Version weiterspielen.",
                ["status.nocheck"] = "Update-Prüfung nicht möglich. Du kannst diese Version weiterspielen.",
                ["status.offline_none"] = "Server nicht erreichbar. Prüfe deine Verbindung und versuch es erneut.",
                ["status.notinstalled"] = "Noch nicht installiert",
                ["status.failed"] = "Etwas ist schiefgelaufen: {0}",
                ["status.running"] = "Das Spiel läuft",
                ["status.updated"] = "Aktualisiert auf {0}",
                ["status.repaired"] = "Reparatur fertig: {0} Datei(en) repariert",
                ["status.allgood"] = "Alle Dateien sind in Ordnung",
                ["status.cancelled"] = "Abgebrochen. Beim nächsten Mal geht es dort weiter.",
                ["step.download"] = "Lade {0} herunter",
                ["step.unpack"] = "Entpacken",
                ["step.swap"] = "Installieren",
                ["step.verify"] = "Dateien prüfen",
                ["step.repair"] = "Repariere {0} Datei(en)",
                ["step.move"] = "Spiel verschieben",
                ["step.selfupdate"] = "Launcher wird auf {0} aktualisiert",
                ["prog.of"] = "{0} von {1}",
                ["prog.left"] = "noch {0}",
                ["err.space"] = "Nicht genug Speicherplatz ({0} nötig)",
                ["err.offline"] = "Update-Server nicht erreichbar.",
                ["err.running"] = "Schließ zuerst das Spiel und versuch es dann erneut.",
                ["err.notempty"] = "Wähle einen leeren Ordner.",
                ["news.title"] = "NEUIGKEITEN",
                ["news.empty"] = "Noch keine Neuigkeiten.",
                ["news.more"] = "Mehr lesen",
                ["nav.website"] = "Webseite",
                ["nav.support"] = "Support",
                ["settings.title"] = "Einstellungen",
                ["settings.folder"] = "Spielordner",
                ["settings.move"] = "Verschieben",
                ["settings.limit"] = "Download-Limit",
                ["settings.unlimited"] = "Kein Limit",
                ["settings.startup"] = "Mit Windows starten",
                ["settings.autoupdate"] = "Automatisch aktualisieren",
                ["settings.onplay"] = "Wenn das Spiel startet",
                ["onplay.minimize"] = "Launcher minimieren",
                ["onplay.close"] = "Launcher schließen",
                ["onplay.stay"] = "Offen lassen",
                ["settings.language"] = "Sprache",
                ["settings.repair"] = "Prüfen und reparieren",
                ["settings.logs"] = "Spiel-Logs",
                ["settings.launcherlogs"] = "Launcher-Logs",
                ["settings.uninstall"] = "Deinstallieren",
                ["settings.done"] = "Fertig",
                ["settings.restart"] = "Starte den Launcher neu, um die Sprache zu ändern.",
                ["ver.game"] = "Spiel {0}",
                ["ver.launcher"] = "Launcher {0}",
                ["uninstall.title"] = "Kingpin Legacy deinstallieren?",
                ["uninstall.keep"] = "Spielstand behalten (empfohlen)",
                ["uninstall.go"] = "Deinstallieren",
                ["uninstall.done"] = "Kingpin Legacy wurde entfernt.",
                ["folder.pick"] = "Ordner für Kingpin Legacy wählen",
            },
            ["es"] = new Dictionary<string, string> {
                ["setup.tagline"] = "Controla la ciudad. Domina la noche.",
                ["setup.sub"] = "Un juego de estrategia mafioso noir. Forma tu Familia. Toma el puerto.",
                ["setup.folder"] = "Instalar en",
                ["setup.change"] = "Cambiar",
                ["setup.desktop"] = "Acceso directo en el escritorio",
                ["setup.source"] = "Dinos qué enlace te trajo aquí (sin datos personales)",
                ["setup.source.tip"] = "Solo envía el código del nombre de este instalador (por ejemplo, el código de un vídeo) para contar qué enlaces traen jugadores. Consulta Privacidad.",
                ["setup.install"] = "INSTALAR",
                ["setup.agree"] = "Al instalar aceptas los Términos y la Política de privacidad.",
                ["setup.terms"] = "Términos",
                ["setup.privacy"] = "Privacidad",
                ["setup.size"] = "Descarga: unos {0}",
                ["setup.installing"] = "Instalando Kingpin Legacy",
                ["setup.done"] = "Ya estás dentro.",
                ["setup.done.sub"] = "La ciudad te espera. Tu Familia necesita un jefe.",
                ["setup.play"] = "JUGAR AHORA",
                ["setup.close"] = "Cerrar",
                ["setup.fail"] = "La instalación falló: {0}",
                ["hype.1"] = "Cada noche, la ciudad cambia de dueño.",
                ["hype.2"] = "De la trastienda a un imperio.",
                ["hype.3"] = "Matones. Tiradores. Conductores. Elige tu banda.",
                ["hype.4"] = "Asalta a tus rivales. Domina la calle.",
                ["hype.5"] = "Únete a una Familia. Tomad la ciudad juntos.",
                ["hype.6"] = "El puerto recuerda quién manda.",
                ["feat.build"] = "CONSTRUYE",
                ["feat.build.t"] = "Haz crecer tu territorio manzana a manzana.",
                ["feat.fight"] = "LUCHA",
                ["feat.fight.t"] = "Lleva a tus héroes a batallas callejeras.",
                ["feat.rule"] = "DOMINA",
                ["feat.rule.t"] = "Alíate con una Familia y hazte con la ciudad.",
                ["music"] = "Música",
                ["btn.play"] = "JUGAR",
                ["btn.install"] = "INSTALAR",
                ["btn.update"] = "ACTUALIZAR",
                ["btn.running"] = "EN JUEGO",
                ["btn.retry"] = "REINTENTAR",
                ["btn.wait"] = "ESPERA",
                ["btn.cancel"] = "Cancelar",
                ["btn.playanyway"] = "Jugar esta versión",
                ["status.checking"] = "Buscando actualizaciones...",
                ["status.ready"] = "Listo para jugar",
                ["status.update"] = "Actualización {0} disponible",
                ["status.updatesize"] = "Tamaño de la actualización: {0}",
                ["status.required"] = "Necesitas la actualización {0} para jugar",
                ["status.offline"] = "Sin conexión. Puedes jugar esta versión.",
                ["status.nocheck"] = "No se pudo buscar actualizaciones. Puedes jugar esta versión.",
                ["status.offline_none"] = "No se puede conectar con el servidor. Revisa tu conexión e inténtalo de nuevo.",
                ["status.notinstalled"] = "Aún no instalado",
                ["status.failed"] = "Algo salió mal: {0}",
                ["status.running"] = "El juego está abierto",
                ["status.updated"] = "Actualizado a {0}",
                ["status.repaired"] = "Reparación lista: {0} archivo(s) arreglado(s)",
                ["status.allgood"] = "Todos los archivos están bien",
                ["status.cancelled"] = "Cancelado. La próxima vez sigue donde se quedó.",
                ["step.download"] = "Descargando {0}",
                ["step.unpack"] = "Descomprimiendo",
                ["step.swap"] = "Instalando",
                ["step.verify"] = "Comprobando archivos",
                ["step.repair"] = "Reparando {0} archivo(s)",
                ["step.move"] = "Moviendo el juego",
                ["step.selfupdate"] = "Actualizando el launcher a {0}",
                ["prog.of"] = "{0} de {1}",
                ["prog.left"] = "quedan {0}",
                ["err.space"] = "No hay espacio suficiente ({0} necesarios)",
                ["err.offline"] = "No se puede conectar con el servidor de actualizaciones.",
                ["err.running"] = "Cierra el juego primero y vuelve a intentarlo.",
                ["err.notempty"] = "Elige una carpeta vacía.",
                ["news.title"] = "NOTICIAS",
                ["news.empty"] = "Aún no hay noticias.",
                ["news.more"] = "Leer más",
                ["nav.website"] = "Web",
                ["nav.support"] = "Soporte",
                ["settings.title"] = "Ajustes",
                ["settings.folder"] = "Carpeta del juego",
                ["settings.move"] = "Mover",
                ["settings.limit"] = "Límite de descarga",
                ["settings.unlimited"] = "Sin límite",
                ["settings.startup"] = "Iniciar con Windows",
                ["settings.autoupdate"] = "Actualizar automáticamente",
                ["settings.onplay"] = "Al iniciar el juego",
                ["onplay.minimize"] = "Minimizar el launcher",
                ["onplay.close"] = "Cerrar el launcher",
                ["onplay.stay"] = "Dejarlo abierto",
                ["settings.language"] = "Idioma",
                ["settings.repair"] = "Comprobar y reparar",
                ["settings.logs"] = "Registros del juego",
                ["settings.launcherlogs"] = "Registros del launcher",
                ["settings.uninstall"] = "Desinstalar",
                ["settings.done"] = "Listo",
                ["settings.restart"] = "Reinicia el launcher para cambiar el idioma.",
                ["ver.game"] = "Juego {0}",
                ["ver.launcher"] = "Launcher {0}",
                ["uninstall.title"] = "¿Desinstalar Kingpin Legacy?",
                ["uninstall.keep"] = "Conservar mi partida (recomendado)",
                ["uninstall.go"] = "Desinstalar",
                ["uninstall.done"] = "Kingpin Legacy se ha eliminado.",
                ["folder.pick"] = "Elige una carpeta para Kingpin Legacy",
            },
            ["fr"] = new Dictionary<string, string> {
                ["setup.tagline"] = "Tiens la ville. Règne sur la nuit.",
                ["setup.sub"] = "Un jeu de stratégie mafieux noir. Bâtis ta Famille. Prends le port.",
                ["setup.folder"] = "Installer dans",
                ["setup.change"] = "Changer",
                ["setup.desktop"] = "Raccourci sur le bureau",
                ["setup.source"] = "Dis-nous quel lien t'a amené ici (aucune donnée personnelle)",
                ["setup.source.tip"] = "N'envoie que le code du nom de ce programme d'installation (par exemple le code d'une vidéo) pour compter les liens qui amènent des joueurs. Voir Confidentialité.",
                ["setup.install"] = "INSTALLER",
                ["setup.agree"] = "En installant, tu acceptes les Conditions et la Politique de confidentialité.",
                ["setup.terms"] = "Conditions",
                ["setup.privacy"] = "Confidentialité",
                ["setup.size"] = "Téléchargement : environ {0}",
                ["setup.installing"] = "Installation de Kingpin Legacy",
                ["setup.done"] = "C'est parti.",
                ["setup.done.sub"] = "La ville t'attend. Ta Famille a besoin d'un boss.",
                ["setup.play"] = "JOUER",
                ["setup.close"] = "Fermer",
                ["setup.fail"] = "Échec de l'installation : {0}",
                ["hype.1"] = "Chaque nuit, la ville change de mains.",
                ["hype.2"] = "De l'arrière-salle à l'empire.",
                ["hype.3"] = "Cogneurs. Tireurs. Chauffeurs. Choisis ton équipe.",
                ["hype.4"] = "Attaque tes rivaux. Tiens la rue.",
                ["hype.5"] = "Rejoins une Famille. Prenez la ville ensemble.",
                ["hype.6"] = "Le port n'oublie pas qui le dirige.",
                ["feat.build"] = "BÂTIR",
                ["feat.build.t"] = "Agrandis ton territoire pâté par pâté.",
                ["feat.fight"] = "COMBATTRE",
                ["feat.fight.t"] = "Mène tes héros dans des combats de rue.",
                ["feat.rule"] = "RÉGNER",
                ["feat.rule.t"] = "Allie-toi à une Famille et prends la ville.",
                ["music"] = "Musique",
                ["btn.play"] = "JOUER",
                ["btn.install"] = "INSTALLER",
                ["btn.update"] = "METTRE À JOUR",
                ["btn.running"] = "EN COURS",
                ["btn.retry"] = "RÉESSAYER",
                ["btn.wait"] = "PATIENTE",
                ["btn.cancel"] = "Annuler",
                ["btn.playanyway"] = "Jouer à cette version",
                ["status.checking"] = "Recherche de mises à jour...",
                ["status.ready"] = "Prêt à jouer",
                ["status.update"] = "Mise à jour {0} disponible",
                ["status.updatesize"] = "Taille de la mise à jour : {0}",
                ["status.required"] = "Mise à jour {0} nécessaire pour jouer",
                ["status.offline"] = "Hors ligne. Tu peux jouer à cette version.",
                ["status.nocheck"] = "Impossible de vérifier les mises à jour. Tu peux jouer à cette version.",
                ["status.offline_none"] = "Serveur injoignable. Vérifie ta connexion et réessaie.",
                ["status.notinstalled"] = "Pas encore installé",
                ["status.failed"] = "Un problème est survenu : {0}",
                ["status.running"] = "Le jeu est lancé",
                ["status.updated"] = "Mis à jour en {0}",
                ["status.repaired"] = "Réparation terminée : {0} fichier(s) corrigé(s)",
                ["status.allgood"] = "Tous les fichiers sont bons",
                ["status.cancelled"] = "Annulé. Ça reprendra là où ça s'est arrêté.",
                ["step.download"] = "Téléchargement de {0}",
                ["step.unpack"] = "Décompression",
                ["step.swap"] = "Installation",
                ["step.verify"] = "Vérification des fichiers",
                ["step.repair"] = "Réparation de {0} fichier(s)",
                ["step.move"] = "Déplacement du jeu",
                ["step.selfupdate"] = "Mise à jour du launcher en {0}",
                ["prog.of"] = "{0} sur {1}",
                ["prog.left"] = "{0} restant",
                ["err.space"] = "Pas assez d'espace disque ({0} nécessaires)",
                ["err.offline"] = "Serveur de mise à jour injoignable.",
                ["err.running"] = "Ferme d'abord le jeu, puis réessaie.",
                ["err.notempty"] = "Choisis un dossier vide.",
                ["news.title"] = "ACTUALITÉS",
                ["news.empty"] = "Pas encore d'actualités.",
                ["news.more"] = "Lire la suite",
                ["nav.website"] = "Site web",
                ["nav.support"] = "Assistance",
                ["settings.title"] = "Paramètres",
                ["settings.folder"] = "Dossier du jeu",
                ["settings.move"] = "Déplacer",
                ["settings.limit"] = "Limite de téléchargement",
                ["settings.unlimited"] = "Aucune limite",
                ["settings.startup"] = "Lancer avec Windows",
                ["settings.autoupdate"] = "Mettre à jour automatiquement",
                ["settings.onplay"] = "Au lancement du jeu",
                ["onplay.minimize"] = "Réduire le launcher",
                ["onplay.close"] = "Fermer le launcher",
                ["onplay.stay"] = "Le laisser ouvert",
                ["settings.language"] = "Langue",
                ["settings.repair"] = "Vérifier et réparer",
                ["settings.logs"] = "Journaux du jeu",
                ["settings.launcherlogs"] = "Journaux du launcher",
                ["settings.uninstall"] = "Désinstaller",
                ["settings.done"] = "OK",
                ["settings.restart"] = "Redémarre le launcher pour changer de langue.",
                ["ver.game"] = "Jeu {0}",
                ["ver.launcher"] = "Launcher {0}",
                ["uninstall.title"] = "Désinstaller Kingpin Legacy ?",
                ["uninstall.keep"] = "Garder ma sauvegarde (recommandé)",
                ["uninstall.go"] = "Désinstaller",
                ["uninstall.done"] = "Kingpin Legacy a été supprimé.",
                ["folder.pick"] = "Choisis un dossier pour Kingpin Legacy",
            },
            ["id"] = new Dictionary<string, string> {
                ["setup.tagline"] = "Kuasai kota. Rajai malam.",
                ["setup.sub"] = "Game strategi mafia bergaya noir. Bangun Keluargamu. Rebut pelabuhan.",
                ["setup.folder"] = "Pasang di",
                ["setup.change"] = "Ubah",
                ["setup.desktop"] = "Pintasan desktop",
                ["setup.source"] = "Beri tahu kami tautan mana yang membawamu ke sini (tanpa data pribadi)",
                ["setup.source.tip"] = "Hanya mengirim kode di nama file pemasang ini (misalnya kode sebuah video) agar kami bisa menghitung tautan mana yang membawa pemain. Lihat Privasi.",
                ["setup.install"] = "PASANG",
                ["setup.agree"] = "Dengan memasang, kamu setuju dengan Ketentuan dan Kebijakan Privasi.",
                ["setup.terms"] = "Ketentuan",
                ["setup.privacy"] = "Privasi",
                ["setup.size"] = "Unduhan: sekitar {0}",
                ["setup.installing"] = "Memasang Kingpin Legacy",
                ["setup.done"] = "Kamu masuk.",
                ["setup.done.sub"] = "Kota menunggu. Keluargamu butuh bos.",
                ["setup.play"] = "MAIN SEKARANG",
                ["setup.close"] = "Tutup",
                ["setup.fail"] = "Pemasangan gagal: {0}",
                ["hype.1"] = "Setiap malam, kota berganti penguasa.",
                ["hype.2"] = "Dari ruang belakang menjadi kerajaan.",
                ["hype.3"] = "Petarung. Penembak. Pengemudi. Pilih krumu.",
                ["hype.4"] = "Serbu rival. Kuasai jalanan.",
                ["hype.5"] = "Gabung Keluarga. Rebut kota bersama.",
                ["hype.6"] = "Pelabuhan ingat siapa yang berkuasa.",
                ["feat.build"] = "BANGUN",
                ["feat.build.t"] = "Perluas wilayahmu blok demi blok.",
                ["feat.fight"] = "BERTARUNG",
                ["feat.fight.t"] = "Pimpin pahlawanmu dalam pertarungan jalanan.",
                ["feat.rule"] = "BERKUASA",
                ["feat.rule.t"] = "Bersekutu dengan Keluarga dan kuasai kota.",
                ["music"] = "Musik",
                ["btn.play"] = "MAIN",
                ["btn.install"] = "PASANG",
                ["btn.update"] = "PERBARUI",
                ["btn.running"] = "BERJALAN",
                ["btn.retry"] = "COBA LAGI",
                ["btn.wait"] = "TUNGGU",
                ["btn.cancel"] = "Batal",
                ["btn.playanyway"] = "Main versi ini",
                ["status.checking"] = "Memeriksa pembaruan...",
                ["status.ready"] = "Siap dimainkan",
                ["status.update"] = "Pembaruan {0} tersedia",
                ["status.updatesize"] = "Ukuran pembaruan: {0}",
                ["status.required"] = "Butuh pembaruan {0} untuk bermain",
                ["status.offline"] = "Offline. Kamu tetap bisa memainkan versi ini.",
                ["status.nocheck"] = "Tidak bisa memeriksa pembaruan. Kamu tetap bisa memainkan versi ini.",
                ["status.offline_none"] = "Tidak bisa terhubung ke server. Periksa koneksimu dan coba lagi.",
                ["status.notinstalled"] = "Belum terpasang",
                ["status.failed"] = "Ada yang salah: {0}",
                ["status.running"] = "Game sedang berjalan",
                ["status.updated"] = "Diperbarui ke {0}",
                ["status.repaired"] = "Perbaikan selesai: {0} file diperbaiki",
                ["status.allgood"] = "Semua file baik",
                ["status.cancelled"] = "Dibatalkan. Nanti dilanjutkan dari titik terakhir.",
                ["step.download"] = "Mengunduh {0}",
                ["step.unpack"] = "Membongkar",
                ["step.swap"] = "Memasang",
                ["step.verify"] = "Memeriksa file",
                ["step.repair"] = "Memperbaiki {0} file",
                ["step.move"] = "Memindahkan game",
                ["step.selfupdate"] = "Memperbarui launcher ke {0}",
                ["prog.of"] = "{0} dari {1}",
                ["prog.left"] = "{0} lagi",
                ["err.space"] = "Ruang disk tidak cukup (butuh {0})",
                ["err.offline"] = "Tidak bisa terhubung ke server pembaruan.",
                ["err.running"] = "Tutup game dulu, lalu coba lagi.",
                ["err.notempty"] = "Pilih folder kosong.",
                ["news.title"] = "BERITA",
                ["news.empty"] = "Belum ada berita.",
                ["news.more"] = "Baca selengkapnya",
                ["nav.website"] = "Situs",
                ["nav.support"] = "Bantuan",
                ["settings.title"] = "Pengaturan",
                ["settings.folder"] = "Folder game",
                ["settings.move"] = "Pindahkan",
                ["settings.limit"] = "Batas unduhan",
                ["settings.unlimited"] = "Tanpa batas",
                ["settings.startup"] = "Mulai bersama Windows",
                ["settings.autoupdate"] = "Perbarui otomatis",
                ["settings.onplay"] = "Saat game dimulai",
                ["onplay.minimize"] = "Kecilkan launcher",
                ["onplay.close"] = "Tutup launcher",
                ["onplay.stay"] = "Biarkan terbuka",
                ["settings.language"] = "Bahasa",
                ["settings.repair"] = "Periksa dan perbaiki",
                ["settings.logs"] = "Log game",
                ["settings.launcherlogs"] = "Log launcher",
                ["settings.uninstall"] = "Copot",
                ["settings.done"] = "Selesai",
                ["settings.restart"] = "Mulai ulang launcher untuk mengganti bahasa.",
                ["ver.game"] = "Game {0}",
                ["ver.launcher"] = "Launcher {0}",
                ["uninstall.title"] = "Copot Kingpin Legacy?",
                ["uninstall.keep"] = "Simpan data permainanku (disarankan)",
                ["uninstall.go"] = "Copot",
                ["uninstall.done"] = "Kingpin Legacy sudah dihapus.",
                ["folder.pick"] = "Pilih folder untuk Kingpin Legacy",
            },
            ["pt-BR"] = new Dictionary<string, string> {
                ["setup.tagline"] = "Controle a cidade. Domine a noite.",
                ["setup.sub"] = "Um jogo de estratégia mafioso noir. Monte sua Família. Tome o porto.",
                ["setup.folder"] = "Instalar em",
                ["setup.change"] = "Alterar",
                ["setup.desktop"] = "Atalho na área de trabalho",
                ["setup.source"] = "Conte qual link trouxe você até aqui (sem dados pessoais)",
                ["setup.source.tip"] = "Envia só o código no nome deste instalador (por exemplo, o código de um vídeo) para contarmos quais links trazem jogadores. Veja Privacidade.",
                ["setup.install"] = "INSTALAR",
                ["setup.agree"] = "Ao instalar, você aceita os Termos e a Política de Privacidade.",
                ["setup.terms"] = "Termos",
                ["setup.privacy"] = "Privacidade",
                ["setup.size"] = "Download: cerca de {0}",
                ["setup.installing"] = "Instalando Kingpin Legacy",
                ["setup.done"] = "Você está dentro.",
                ["setup.done.sub"] = "A cidade está esperando. Sua Família precisa de um chefe.",
                ["setup.play"] = "JOGAR AGORA",
                ["setup.close"] = "Fechar",
                ["setup.fail"] = "A instalação falhou: {0}",
                ["hype.1"] = "Toda noite, a cidade muda de dono.",
                ["hype.2"] = "Dos fundos de um bar a um império.",
                ["hype.3"] = "Brigões. Atiradores. Motoristas. Escolha sua equipe.",
                ["hype.4"] = "Ataque rivais. Domine a rua.",
                ["hype.5"] = "Entre numa Família. Tomem a cidade juntos.",
                ["hype.6"] = "O porto não esquece quem manda.",
                ["feat.build"] = "CONSTRUA",
                ["feat.build.t"] = "Expanda seu território quarteirão por quarteirão.",
                ["feat.fight"] = "LUTE",
                ["feat.fight.t"] = "Leve seus heróis para batalhas de rua.",
                ["feat.rule"] = "DOMINE",
                ["feat.rule.t"] = "Junte-se a uma Família e tome a cidade.",
                ["music"] = "Música",
                ["btn.play"] = "JOGAR",
                ["btn.install"] = "INSTALAR",
                ["btn.update"] = "ATUALIZAR",
                ["btn.running"] = "EM JOGO",
                ["btn.retry"] = "TENTAR DE NOVO",
                ["btn.wait"] = "AGUARDE",
                ["btn.cancel"] = "Cancelar",
                ["btn.playanyway"] = "Jogar esta versão",
                ["status.checking"] = "Procurando atualizações...",
                ["status.ready"] = "Pronto para jogar",
                ["status.update"] = "Atualização {0} disponível",
                ["status.updatesize"] = "Tamanho da atualização: {0}",
                ["status.required"] = "Atualização {0} necessária para jogar",
                ["status.offline"] = "Offline. Você ainda pode jogar esta versão.",
                ["status.nocheck"] = "Não foi possível procurar atualizações. Você ainda pode jogar esta versão.",
                ["status.offline_none"] = "Não foi possível falar com o servidor. Verifique sua conexão e tente de novo.",
                ["status.notinstalled"] = "Ainda não instalado",
                ["status.failed"] = "Algo deu errado: {0}",
                ["status.running"] = "O jogo está aberto",
                ["status.updated"] = "Atualizado para {0}",
                ["status.repaired"] = "Reparo concluído: {0} arquivo(s) corrigido(s)",
                ["status.allgood"] = "Todos os arquivos estão ok",
                ["status.cancelled"] = "Cancelado. Na próxima vez continua de onde parou.",
                ["step.download"] = "Baixando {0}",
                ["step.unpack"] = "Descompactando",
                ["step.swap"] = "Instalando",
                ["step.verify"] = "Verificando arquivos",
                ["step.repair"] = "Reparando {0} arquivo(s)",
                ["step.move"] = "Movendo o jogo",
                ["step.selfupdate"] = "Atualizando o launcher para {0}",
                ["prog.of"] = "{0} de {1}",
                ["prog.left"] = "faltam {0}",
                ["err.space"] = "Espaço em disco insuficiente ({0} necessários)",
                ["err.offline"] = "Não foi possível falar com o servidor de atualização.",
                ["err.running"] = "Feche o jogo primeiro e tente de novo.",
                ["err.notempty"] = "Escolha uma pasta vazia.",
                ["news.title"] = "NOTÍCIAS",
                ["news.empty"] = "Ainda não há notícias.",
                ["news.more"] = "Ler mais",
                ["nav.website"] = "Site",
                ["nav.support"] = "Suporte",
                ["settings.title"] = "Configurações",
                ["settings.folder"] = "Pasta do jogo",
                ["settings.move"] = "Mover",
                ["settings.limit"] = "Limite de download",
                ["settings.unlimited"] = "Sem limite",
                ["settings.startup"] = "Iniciar com o Windows",
                ["settings.autoupdate"] = "Atualizar automaticamente",
                ["settings.onplay"] = "Quando o jogo abrir",
                ["onplay.minimize"] = "Minimizar o launcher",
                ["onplay.close"] = "Fechar o launcher",
                ["onplay.stay"] = "Deixar aberto",
                ["settings.language"] = "Idioma",
                ["settings.repair"] = "Verificar e reparar",
                ["settings.logs"] = "Logs do jogo",
                ["settings.launcherlogs"] = "Logs do launcher",
                ["settings.uninstall"] = "Desinstalar",
                ["settings.done"] = "Pronto",
                ["settings.restart"] = "Reinicie o launcher para trocar o idioma.",
                ["ver.game"] = "Jogo {0}",
                ["ver.launcher"] = "Launcher {0}",
                ["uninstall.title"] = "Desinstalar Kingpin Legacy?",
                ["uninstall.keep"] = "Manter meu progresso salvo (recomendado)",
                ["uninstall.go"] = "Desinstalar",
                ["uninstall.done"] = "Kingpin Legacy foi removido.",
                ["folder.pick"] = "Escolha uma pasta para Kingpin Legacy",
            },
            ["ru"] = new Dictionary<string, string> {
                ["setup.tagline"] = "Держи город. Правь ночью.",
                ["setup.sub"] = "Мафиозная стратегия в стиле нуар. Собери Семью. Захвати гавань.",
                ["setup.folder"] = "Установить в",
                ["setup.change"] = "Изменить",
                ["setup.desktop"] = "Ярлык на рабочем столе",
                ["setup.source"] = "Сообщить, по какой ссылке вы пришли (без личных данных)",
                ["setup.source.tip"] = "Отправляет только код из имени этого установщика (например, код видео), чтобы мы могли посчитать, какие ссылки приводят игроков. См. «Конфиденциальность».",
                ["setup.install"] = "УСТАНОВИТЬ",
                ["setup.agree"] = "Устанавливая игру, вы принимаете Условия и Политику конфиденциальности.",
                ["setup.terms"] = "Условия",
                ["setup.privacy"] = "Конфиденциальность",
                ["setup.size"] = "Загрузка: около {0}",
                ["setup.installing"] = "Установка Kingpin Legacy",
                ["setup.done"] = "Ты в деле.",
                ["setup.done.sub"] = "Город ждёт. Твоей Семье нужен босс.",
                ["setup.play"] = "ИГРАТЬ",
                ["setup.close"] = "Закрыть",
                ["setup.fail"] = "Ошибка установки: {0}",
                ["hype.1"] = "Каждую ночь город меняет хозяина.",
                ["hype.2"] = "Из подсобки в империю.",
                ["hype.3"] = "Громилы. Стрелки. Водители. Собери команду.",
                ["hype.4"] = "Нападай на соперников. Держи улицу.",
                ["hype.5"] = "Вступи в Семью. Захватите город вместе.",
                ["hype.6"] = "Гавань помнит, кто здесь главный.",
                ["feat.build"] = "СТРОЙ",
                ["feat.build.t"] = "Расширяй территорию квартал за кварталом.",
                ["feat.fight"] = "СРАЖАЙСЯ",
                ["feat.fight.t"] = "Веди героев в уличные бои.",
                ["feat.rule"] = "ПРАВЬ",
                ["feat.rule.t"] = "Объединись с Семьёй и подчини город.",
                ["music"] = "Музыка",
                ["btn.play"] = "ИГРАТЬ",
                ["btn.install"] = "УСТАНОВИТЬ",
                ["btn.update"] = "ОБНОВИТЬ",
                ["btn.running"] = "ЗАПУЩЕНО",
                ["btn.retry"] = "ПОВТОРИТЬ",
                ["btn.wait"] = "ПОДОЖДИТЕ",
                ["btn.cancel"] = "Отмена",
                ["btn.playanyway"] = "Играть в эту версию",
                ["status.checking"] = "Поиск обновлений...",
                ["status.ready"] = "Готово к игре",
                ["status.update"] = "Доступно обновление {0}",
                ["status.updatesize"] = "Размер обновления: {0}",
                ["status.required"] = "Для игры нужно обновление {0}",
                ["status.offline"] = "Нет сети. Эту версию можно запустить.",
                ["status.nocheck"] = "Не удалось проверить обновления. Эту версию можно запустить.",
                ["status.offline_none"] = "Сервер недоступен. Проверьте подключение и попробуйте снова.",
                ["status.notinstalled"] = "Ещё не установлено",
                ["status.failed"] = "Что-то пошло не так: {0}",
                ["status.running"] = "Игра запущена",
                ["status.updated"] = "Обновлено до {0}",
                ["status.repaired"] = "Восстановление готово: исправлено файлов: {0}",
                ["status.allgood"] = "Все файлы в порядке",
                ["status.cancelled"] = "Отменено. В следующий раз продолжится с того же места.",
                ["step.download"] = "Загрузка {0}",
                ["step.unpack"] = "Распаковка",
                ["step.swap"] = "Установка",
                ["step.verify"] = "Проверка файлов",
                ["step.repair"] = "Восстановление файлов: {0}",
                ["step.move"] = "Перенос игры",
                ["step.selfupdate"] = "Обновление лаунчера до {0}",
                ["prog.of"] = "{0} из {1}",
                ["prog.left"] = "осталось {0}",
                ["err.space"] = "Недостаточно места на диске (нужно {0})",
                ["err.offline"] = "Сервер обновлений недоступен.",
                ["err.running"] = "Сначала закройте игру, затем попробуйте снова.",
                ["err.notempty"] = "Выберите пустую папку.",
                ["news.title"] = "НОВОСТИ",
                ["news.empty"] = "Новостей пока нет.",
                ["news.more"] = "Подробнее",
                ["nav.website"] = "Сайт",
                ["nav.support"] = "Поддержка",
                ["settings.title"] = "Настройки",
                ["settings.folder"] = "Папка игры",
                ["settings.move"] = "Перенести",
                ["settings.limit"] = "Ограничение загрузки",
                ["settings.unlimited"] = "Без ограничений",
                ["settings.startup"] = "Запускать с Windows",
                ["settings.autoupdate"] = "Обновлять автоматически",
                ["settings.onplay"] = "При запуске игры",
                ["onplay.minimize"] = "Свернуть лаунчер",
                ["onplay.close"] = "Закрыть лаунчер",
                ["onplay.stay"] = "Оставить открытым",
                ["settings.language"] = "Язык",
                ["settings.repair"] = "Проверить и восстановить",
                ["settings.logs"] = "Логи игры",
                ["settings.launcherlogs"] = "Логи лаунчера",
                ["settings.uninstall"] = "Удалить",
                ["settings.done"] = "Готово",
                ["settings.restart"] = "Перезапустите лаунчер, чтобы сменить язык.",
                ["ver.game"] = "Игра {0}",
                ["ver.launcher"] = "Лаунчер {0}",
                ["uninstall.title"] = "Удалить Kingpin Legacy?",
                ["uninstall.keep"] = "Сохранить мой прогресс (рекомендуется)",
                ["uninstall.go"] = "Удалить",
                ["uninstall.done"] = "Kingpin Legacy удалена.",
                ["folder.pick"] = "Выберите папку для Kingpin Legacy",
            },
        };

        /// <summary>
        /// Returns the text for key in Language, formatted with args when any are passed. Worked
        /// example with Language "de": "btn.play" hits the German launcher table and gives
        /// "SPIELEN". "store.title" misses it, reaches the shop table and gives "Shop".
        /// "prog.speed" is in neither German table, so it comes from the English launcher table as
        /// "{0}/s". A key present in both tables for the same language returns the launcher table's
        /// text. The shop copy is only reached when the launcher table lacks that key.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            // Stays null until some dictionary has the key, and each later step tests that null to
            // decide whether to keep looking. TryGetValue writes null into s on a miss, so a
            // failed lookup in one table leaves s null for the next check.
            string s = null;
            // Every code in Languages has an entry in Table, so the outer TryGetValue succeeds for
            // any value Use can set. On a miss in that language's dictionary, the inner
            // TryGetValue leaves s null, and the search moves on to the shop table for the same
            // language.
            if (Table.TryGetValue(Language, out var t)) t.TryGetValue(key, out s);
            // Reached only after a miss in the launcher table, and this is where Store is first
            // read. So StoreTable is parsed the first time a lookup misses there, not when the
            // class loads. In an English session that is the first shop key, such as "tab.store".
            // In a German session it can also be triggered by "prog.speed", which German lacks in
            // Table. A parse failure thrown from Store surfaces here as an exception out of T.
            if (s == null && Store.TryGetValue(Language, out var st)) st.TryGetValue(key, out s);
            // The && chain runs left to right and stops early. It tries the English launcher table
            // first and the English shop table only if that misses, and a hit fills s. When all
            // four lookups miss, the key is returned unformatted even if args were passed, so
            // T("hype.9", 3) returns "hype.9". Both English dictionaries are reached with the
            // indexer rather than TryGetValue. That works because Table is written with an "en"
            // entry and ReadStoreTable creates one for every code, "en" included.
            if (s == null && !Table["en"].TryGetValue(key, out s) && !Store["en"].TryGetValue(key, out s)) return key;
            // Formats only when arguments were passed, so T("prog.of") with no arguments returns
            // "{0} of {1}" with the braces intact. With arguments, string.Format uses the
            // invariant culture, so numbers look the same in every language. T("store.bonus", 15)
            // gives "+15% bonus" in English and "+15% Bonus" in German, and 1234.5 prints as
            // "1234.5" even under "fr". Each placeholder needs an argument: "store.usually" uses
            // {0} and {1}, so one argument throws FormatException. Extra arguments are ignored.
            return args.Length == 0 ? s : string.Format(CultureInfo.InvariantCulture, s, args);
        }

        // Builds the launcher-UI store strings or throws on any malformed line.
        static Dictionary<string, Dictionary<string, string>> ReadStoreTable()
        {
            // Outer dictionary keyed by language code and inner ones keyed by string key, the same
            // shape as Table. Lookups in T can then treat both tables alike. It is filled
            // completely before it is returned for caching.
            var d = new Dictionary<string, Dictionary<string, string>>();
            // Creates an empty inner dictionary for every code before reading any line. The loop
            // below can then assign through d[Languages[i]] without checking whether it exists.
            // Store ends up with exactly the seven codes of Languages, which includes the "en"
            // entry that T reaches with the indexer.
            foreach (var lang in Languages) d[lang] = new Dictionary<string, string>();
            // Splits on line feeds only. A verbatim string keeps the source file's own line
            // breaks, so with CRLF endings each piece still ends in a carriage return, which the
            // Trim below strips. The literal also opens with a line break straight after the @"
            // and ends with indentation, so the first and last pieces are blank.
            foreach (var raw in StoreTable.Split('\n'))
            {
                // Trim strips the indentation, any trailing carriage return and spaces at both
                // ends of the whole line. It does not trim each column. A space written next to a
                // '|' becomes part of the neighbouring text, and the only spaces dropped are those
                // before the key and after the Russian text. Columns therefore have to touch the
                // separators, as every current line does.
                var line = raw.Trim();
                // Skips blank lines: the empty opening piece, the blank separator lines between
                // some of the longer entries, and the closing indentation. Blank lines can be
                // added anywhere in the table without changing the result.
                if (line.Length == 0) continue;
                // Splits on every '|' with no escaping, so no key or translation may contain that
                // character. Empty pieces are kept rather than dropped, so "a||b" yields three
                // columns, the middle one empty. An empty text therefore still counts toward the
                // column check and is stored as an empty string.
                var cols = line.Split('|');
                // Seven languages need eight columns, the key plus one text each. A short or long
                // row throws FormatException naming its column count and key. For example, one
                // extra '|' inside a German text gives nine columns. The throw stops the whole
                // parse, so while such a line is present no shop text is available in any
                // language. Every lookup that reaches Store throws again. The message uses
                // cols[0], which Split always provides.
                if (cols.Length != Languages.Length + 1) throw new FormatException("store string line has " + cols.Length + " columns: " + cols[0]);
                // Column i + 1 goes to Languages[i], so the first text is English and the last is
                // Russian. For the tab.play line, "en" gets "PLAY", "de" gets "SPIELEN", "pt-BR"
                // gets "JOGAR" and "ru" gets "ИГРАТЬ". The indexer overwrites without complaint,
                // so a key listed twice keeps the texts of its later line. Keys are stored exactly
                // as written, including case, so T must be called with the same spelling.
                for (int i = 0; i < Languages.Length; i++) d[Languages[i]][cols[0]] = cols[i + 1];
            }
            // Hands the filled table back to the Store getter, which caches it in _store. This
            // method keeps no reference and is run again only if an earlier call threw.
            return d;
        }
    }
}
