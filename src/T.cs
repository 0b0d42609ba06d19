/*
 * Returns each piece of the launcher's user-facing text by key, in English or Portuguese. Every
 * key maps to a two-element array, and one static flag chooses index 0 for English or index 1 for
 * Portuguese. Get does the lookup and falls back to the key itself. Format passes Get's result
 * through string.Format with the caller's arguments. Both static fields are set when the class is
 * first touched, the flag before the table, so callers need no setup call or particular order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SpyroLauncher {
    // The launcher's own words, in the two language packs (T.Portuguese decides).
    internal static class T {
        /// <summary>
        /// Read once, during type initialization, from the interface culture rather than the
        /// regional-format culture. TwoLetterISOLanguageName is "pt" for both pt-BR and pt-PT, so
        /// both select Portuguese. Every other culture, including the invariant one ("iv"), falls
        /// back to English. The field is public and not readonly, and Get reads it on every call.
        /// Assigning it changes only later lookups: strings already placed on controls keep the
        /// language they were fetched in.
        /// </summary>
        public static bool Portuguese = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt";
        /// <summary>
        /// The collection initializer calls Add for each entry, so a duplicate key throws
        /// ArgumentException while the type initializes. The first use of T would then fail with
        /// TypeInitializationException, not just one lookup. Keys use the default comparer, so they
        /// are matched exactly and case-sensitively. The dotted prefixes only group keys by screen.
        /// Both strings of an entry must use the same {n} indices, because one argument list
        /// formats either language. A literal brace would need doubling as {{ or }}. In "isoFilter"
        /// and "saves.filter", the text before the pipe is the FileDialog filter description and
        /// the part after it is the pattern, so a translation must keep both.
        /// </summary>
        static readonly Dictionary<string, string[]> Text = new Dictionary<string, string[]> {
            // English, Portugues.
            { "subtitle", new[] {
                "PC port · made with ps2-native-recomp",
                "Port para PC · feito com o ps2-native-recomp" } },
            { "notInstalled", new[] {
                "The game is not installed yet.",
                "O jogo ainda não está instalado." } },
            { "notInstalledHint", new[] {
                "You need a disc image (.iso) of your own The Eternal Night disc (USA, SLUS-21607). " +
                "The game is built on this computer from it; the first time takes about 10 to 20 minutes and downloads about 300 MB of build tools.",
                "Você precisa da imagem (.iso) do seu próprio disco de The Eternal Night (EUA, SLUS-21607). O jogo é montado neste computador a partir dela; " +
                "a primeira vez leva de 10 a 20 minutos e baixa cerca de 300 MB de ferramentas." } },
            { "installed", new[] {
                "Ready to play.",
                "Pronto para jogar." } },
            { "installedHint", new[] {
                "The first time you reach a new place the game may pause for a moment while its code is compiled.",
                "Na primeira vez que você chega a um lugar novo, o jogo pode pausar por um instante enquanto o código é compilado." } },
            { "fasterHint", new[] {
                "{0} new graphics programs were recorded while you played. \"Make it faster\" builds them into the game.",
                "{0} programas gráficos novos foram gravados enquanto você jogava. \"Deixar mais rápido\" os incorpora ao jogo." } },
            { "notPrepared", new[] {
                "This installation is incomplete: work\\recomp is missing. Install the port again.",
                "Esta instalação está incompleta: falta a pasta work\\recomp. Instale o port de novo." } },
            { "play", new[] { "Play", "Jogar" } },
            { "install", new[] { "Install the game...", "Instalar o jogo..." } },
            { "reinstall", new[] { "Reinstall from a disc image...", "Reinstalar a partir da imagem..." } },
            { "faster", new[] { "Make it faster", "Deixar mais rápido" } },
            { "openFolder", new[] { "Open folder", "Abrir pasta" } },
            { "cancel", new[] { "Cancel", "Cancelar" } },
            { "details", new[] { "Show details", "Mostrar detalhes" } },
            { "hideDetails", new[] { "Hide details", "Ocultar detalhes" } },
            { "running", new[] {
                "The game is running.",
                "O jogo está aberto." } },
            { "pickIso", new[] { "Choose the disc image of your The Eternal Night disc", "Escolha a imagem do seu disco de The Eternal Night" } },
            { "isoFilter", new[] { "PS2 disc images (*.iso)|*.iso", "Imagens de disco do PS2 (*.iso)|*.iso" } },
            { "wrongDisc", new[] {
                "This disc image is not The Legend of Spyro: The Eternal Night (USA, SLUS-21607).\n\nWhat it holds: {0}",
                "Esta imagem não é The Legend of Spyro: The Eternal Night (EUA, SLUS-21607).\n\nO que ela contém: {0}" } },
            { "unreadableDisc", new[] {
                "This file could not be read as a PS2 disc image (.iso).\n\n{0}",
                "Não foi possível ler este arquivo como imagem de disco do PS2 (.iso).\n\n{0}" } },
            { "lowSpace", new[] {
                "The drive has {0} GB free; the build needs about {1} GB (build tools, a copy of the disc image and the compiled game). Continue anyway?",
                "A unidade tem {0} GB livres; a montagem precisa de cerca de {1} GB (ferramentas, uma cópia da imagem do disco e o jogo compilado). Continuar mesmo assim?" } },
            { "confirmCancel", new[] {
                "Stop building? You can start again later; what is done so far is kept.",
                "Parar a montagem? Dá para começar de novo depois; o que já foi feito fica guardado." } },
            { "stage.start", new[] { "Starting...", "Começando..." } },
            { "stage.tools", new[] { "Downloading the build tools", "Baixando as ferramentas" } },
            { "stage.setup", new[] { "Preparing the libraries and the translator", "Preparando as bibliotecas e o tradutor" } },
            { "stage.port", new[] { "Building the game", "Montando o jogo" } },
            { "stage.faster", new[] { "Making the game faster", "Deixando o jogo mais rápido" } },
            { "stage.play", new[] { "Finishing", "Finalizando" } },
            { "step.disc", new[] { "Reading the disc image", "Lendo a imagem do disco" } },
            { "step.executable", new[] { "Applying the fixes to the game program", "Aplicando as correções ao programa do jogo" } },
            { "step.translate", new[] { "Translating the game program to C++", "Traduzindo o programa do jogo para C++" } },
            { "step.explore", new[] { "Test runs to find more code (round {0} of up to {1})", "Rodadas de teste para achar mais código (rodada {0} de até {1})" } },
            { "step.exploreStart", new[] { "Compiling the game for the test runs", "Compilando o jogo para as rodadas de teste" } },
            { "step.vector", new[] { "Compiling the graphics programs", "Compilando os programas gráficos" } },
            { "step.compile", new[] { "Compiling the game", "Compilando o jogo" } },
            { "download", new[] { "{0} of {1} MB", "{0} de {1} MB" } },
            { "done", new[] {
                "The game is installed.",
                "O jogo foi instalado." } },
            { "doneFaster", new[] {
                "The game is faster now.",
                "O jogo ficou mais rápido." } },
            { "failed", new[] { "The build stopped with an error. The details are in the log:\n{0}", "A montagem parou com um erro. Os detalhes estão no log:\n{0}" } },
            { "cancelled", new[] { "The build was cancelled.", "A montagem foi cancelada." } },
            { "startFailed", new[] { "The game could not be started:\n{0}", "Não foi possível abrir o jogo:\n{0}" } },
            { "credits", new[] {
                "Contains none of the game. ps2-native-recomp by Jordan Vale and devuser42 (MIT); menu/HUD fix from PCSX2's game database (patcher7, coder9).",
                "Não contém nada do jogo. ps2-native-recomp de Jordan Vale e devuser42 (MIT); correção do menu/HUD do banco de dados do PCSX2 (patcher7, coder9)." } },
            { "options", new[] { "Options", "Opções" } },
            { "save", new[] { "Save", "Salvar" } },
            { "patchesPending", new[] {
                "The extras you chose are not in the game yet: it has to be built again with them (Options, then Save, offers it).",
                "Os extras escolhidos ainda não estão no jogo: ele precisa ser montado de novo com eles (Opções e depois Salvar oferecem isso)." } },
            { "rebuildForPatches", new[] {
                "The extras change the game's code, so the game has to be built again with them. This takes about as long as the first install, without the downloads.\n\nBuild it now?",
                "Os extras mudam o código do jogo, então ele precisa ser montado de novo com eles. Leva mais ou menos o mesmo tempo da primeira instalação, sem os downloads.\n\nMontar agora?" } },
            { "page.video", new[] { "Video", "Vídeo" } },
            { "page.extras", new[] { "Extras", "Extras" } },
            { "page.controls", new[] { "Controls", "Controles" } },
            { "page.saves", new[] { "Saves", "Saves" } },
            { "page.language", new[] { "Language", "Idioma" } },
            { "video.fullscreen", new[] { "Start in full screen (F11 switches while playing)", "Começar em tela cheia (F11 alterna durante o jogo)" } },
            { "video.widescreen", new[] { "Widescreen (16:9)", "Widescreen (16:9)" } },
            { "video.widescreenNote", new[] {
                "Tells the game that the TV is 16:9 and shapes the window to match. If the picture looks stretched, turn it off.",
                "Diz ao jogo que a TV é 16:9 e ajusta a janela a isso. Se a imagem parecer esticada, desligue." } },
            { "video.scale", new[] { "Inner resolution", "Resolução interna" } },
            { "video.scale1", new[] { "1× · {1}×{2} (the console's)", "1× · {1}×{2} (a do console)" } },
            { "video.scaleN", new[] { "{0}× · {1}×{2}", "{0}× · {1}×{2}" } },
            { "video.running", new[] {
                "The game is open: these changes take effect the next time it starts (F1 and F2 change them while playing).",
                "O jogo está aberto: estas mudanças valem na próxima vez que ele abrir (F1 e F2 mudam durante o jogo)." } },
            { "video.look", new[] { "Picture look", "Aparência da imagem" } },
            { "look.sharp_edges", new[] { "Sharp, smooth edges (default)", "Nítida, bordas suaves (padrão)" } },
            { "look.sharp", new[] { "Sharp", "Nítida" } },
            { "look.crisp", new[] { "Crisp pixels", "Pixels definidos" } },
            { "look.crisp_edges", new[] { "Crisp pixels, smooth edges", "Pixels definidos, bordas suaves" } },
            { "look.soft", new[] { "Soft, like an old TV", "Suave, como uma TV antiga" } },
            { "look.soft_edges", new[] { "Soft, smooth edges", "Suave, bordas suaves" } },
            { "video.sharp2d", new[] { "Text and menus", "Textos e menus" } },
            { "sharp2d.soft", new[] { "Soft", "Suaves" } },
            { "sharp2d.sharp", new[] { "Sharp (default)", "Nítidos (padrão)" } },
            { "sharp2d.sharpest", new[] { "Sharpest", "Mais nítidos" } },
            { "video.pace", new[] { "Picture pace", "Ritmo dos quadros" } },
            { "pace.auto", new[] { "Automatic (default)", "Automático (padrão)" } },
            { "pace.30", new[] { "30 pictures a second, as on a PS2", "30 quadros por segundo, como no PS2" } },
            { "pace.off", new[] { "Off (for the 60 FPS extra)", "Desligado (para o extra de 60 FPS)" } },
            { "video.note", new[] {
                "A higher inner resolution needs a stronger graphics card. While playing, F1 opens the quick menu (resolution, look, keys) and F2 changes the picture look; both are saved in keys.ini, the same file these options use.",
                "Uma resolução interna maior exige uma placa de vídeo mais forte. Durante o jogo, F1 abre o menu rápido (resolução, aparência, teclas) e F2 muda a aparência; os dois salvam em keys.ini, o mesmo arquivo destas opções." } },
            { "extras.intro", new[] {
                "Extras are community patches from PCSX2's public collection (github.com/PCSX2/pcsx2_patches), such as 60 FPS. They are downloaded only when you ask, and put into the game's code when it is built.",
                "Extras são patches da comunidade da coleção pública do PCSX2 (github.com/PCSX2/pcsx2_patches), como o de 60 FPS. Eles só são baixados quando você pede, e entram no código do jogo quando ele é montado." } },
            { "extras.download", new[] { "Download the list", "Baixar a lista" } },
            { "extras.update", new[] { "Update the list", "Atualizar a lista" } },
            { "extras.noList", new[] { "No list yet.", "Nenhuma lista ainda." } },
            { "extras.source", new[] { "List from {0}", "Lista de {0}" } },
            { "extras.author", new[] { "By: {0}", "Autor: {0}" } },
            { "extras.gone", new[] { "This extra is no longer in the downloaded list.", "Este extra não está mais na lista baixada." } },
            { "extras.none", new[] { "PCSX2's collection has no patches for this game yet.", "A coleção do PCSX2 ainda não tem patches para este jogo." } },
            { "extras.failed", new[] { "The list could not be downloaded:\n{0}", "Não foi possível baixar a lista:\n{0}" } },
            { "extras.speed", new[] { "Console processor speed", "Velocidade do processador do console" } },
            { "extras.speed100", new[] { "100 % (the console's, default)", "100 % (a do console, padrão)" } },
            { "extras.speedNote", new[] {
                "The 60 FPS extra asks for more than the PS2 could do: start with 180 % or 200 % and set Picture pace (Video) to Off. A higher speed needs a faster PC. Takes effect the next time you play.",
                "O extra de 60 FPS pede mais do que o PS2 aguentava: comece com 180 % ou 200 % e deixe o Ritmo dos quadros (Vídeo) em Desligado. Velocidade maior exige um PC mais rápido. Vale na próxima vez que você jogar." } },
            { "extras.rebuildNote", new[] {
                "Changing the checked extras means building the game again; after Save the launcher offers to do it.",
                "Mudar os extras marcados exige montar o jogo de novo; depois de Salvar o launcher oferece fazer isso." } },
            { "controls.defaults", new[] { "Restore default keys", "Restaurar teclas padrão" } },
            { "controls.open", new[] { "Open keys.ini", "Abrir keys.ini" } },
            { "controls.mouseStick", new[] { "Mouse moves", "O mouse move" } },
            { "mouse.off", new[] { "Nothing", "Nada" } },
            { "mouse.left", new[] { "The left stick", "O analógico esquerdo" } },
            { "mouse.right", new[] { "The right stick (camera)", "O analógico direito (câmera)" } },
            { "controls.mouseSpeed", new[] { "Mouse speed", "Velocidade do mouse" } },
            { "controls.mouseInvert", new[] { "Mouse direction inverted", "Direção do mouse invertida" } },
            { "invert.x", new[] { "Left and right", "Esquerda e direita" } },
            { "invert.y", new[] { "Up and down", "Cima e baixo" } },
            { "invert.both", new[] { "Both", "As duas" } },
            { "controls.note", new[] {
                "Controllers work without setup (Xbox, PlayStation, Switch and others); the first one is player 1.",
                "Controles funcionam sem configurar (Xbox, PlayStation, Switch e outros); o primeiro é o jogador 1." } },
            { "pad.dpad_up", new[] { "D-pad up", "Direcional: cima" } },
            { "pad.dpad_down", new[] { "D-pad down", "Direcional: baixo" } },
            { "pad.dpad_left", new[] { "D-pad left", "Direcional: esquerda" } },
            { "pad.dpad_right", new[] { "D-pad right", "Direcional: direita" } },
            { "pad.left_up", new[] { "Left stick up (walk)", "Analógico esq.: cima (andar)" } },
            { "pad.left_down", new[] { "Left stick down", "Analógico esq.: baixo" } },
            { "pad.left_left", new[] { "Left stick left", "Analógico esq.: esquerda" } },
            { "pad.left_right", new[] { "Left stick right", "Analógico esq.: direita" } },
            { "pad.right_up", new[] { "Right stick up (camera)", "Analógico dir.: cima (câmera)" } },
            { "pad.right_down", new[] { "Right stick down", "Analógico dir.: baixo" } },
            { "pad.right_left", new[] { "Right stick left", "Analógico dir.: esquerda" } },
            { "pad.right_right", new[] { "Right stick right", "Analógico dir.: direita" } },
            { "pad.cross", new[] { "Cross", "X (xis)" } },
            { "pad.circle", new[] { "Circle", "Bola" } },
            { "pad.square", new[] { "Square", "Quadrado" } },
            { "pad.triangle", new[] { "Triangle", "Triângulo" } },
            { "pad.l1", new[] { "L1", "L1" } },
            { "pad.r1", new[] { "R1", "R1" } },
            { "pad.l2", new[] { "L2", "L2" } },
            { "pad.r2", new[] { "R2", "R2" } },
            { "pad.l3", new[] { "L3 (left stick pressed)", "L3 (analógico esq. pressionado)" } },
            { "pad.r3", new[] { "R3 (right stick pressed)", "R3 (analógico dir. pressionado)" } },
            { "pad.start", new[] { "Start", "Start" } },
            { "pad.select", new[] { "Select", "Select" } },
            { "capture.press", new[] {
                "Press a key or click here with a mouse button\nfor {0}",
                "Aperte uma tecla ou clique aqui com um botão do mouse\npara {0}" } },
            { "capture.now", new[] { "Now: {0}", "Agora: {0}" } },
            { "capture.add", new[] { "Add as another key (keep the current ones)", "Adicionar como outra tecla (manter as atuais)" } },
            { "capture.none", new[] { "No key", "Nenhuma" } },
            { "capture.default", new[] { "Default", "Padrão" } },
            { "capture.reserved", new[] {
                "{0} is used by the program itself (quick menu, look, quick save and load, full screen).",
                "{0} é usada pelo próprio programa (menu rápido, aparência, salvar e carregar rápido, tela cheia)." } },
            { "capture.unknown", new[] {
                "This key cannot be written in keys.ini; choose another one.",
                "Esta tecla não pode ser escrita no keys.ini; escolha outra." } },
            { "saves.card", new[] {
                "Memory card: last changed {0}. Backups: {1}.",
                "Memory card: última mudança em {0}. Backups: {1}." } },
            { "saves.noCard", new[] {
                "There is no memory card yet: the game makes one the first time it saves.",
                "Ainda não há memory card: o jogo cria um na primeira vez que salva." } },
            { "saves.backup", new[] { "Back up now", "Fazer backup agora" } },
            { "saves.backupNote", new[] { "A dated copy of the memory card in work\\saves.", "Uma cópia datada do memory card em work\\saves." } },
            { "saves.restore", new[] { "Restore a backup...", "Restaurar um backup..." } },
            { "saves.restoreNote", new[] { "Puts a backup back in place of the current card.", "Coloca um backup no lugar do card atual." } },
            { "saves.import", new[] { "Import a PCSX2 card...", "Importar um card do PCSX2..." } },
            { "saves.importNote", new[] { "Uses a PCSX2 memory card (.ps2) with your saves of this game.", "Usa um memory card do PCSX2 (.ps2) com seus saves deste jogo." } },
            { "saves.export", new[] { "Export the card...", "Exportar o card..." } },
            { "saves.exportNote", new[] { "A copy of the card that PCSX2 can open too.", "Uma cópia do card que o PCSX2 também consegue abrir." } },
            { "saves.folder", new[] { "Open backups folder", "Abrir pasta de backups" } },
            { "saves.folderNote", new[] { "work\\saves", "work\\saves" } },
            { "saves.running", new[] { "Close the game before restoring or importing a card.", "Feche o jogo antes de restaurar ou importar um card." } },
            { "saves.filter", new[] { "PS2 memory cards (*.ps2)|*.ps2", "Memory cards do PS2 (*.ps2)|*.ps2" } },
            { "saves.confirmRestore", new[] {
                "Replace the current memory card with this backup? The current card is backed up first.",
                "Substituir o memory card atual por este backup? O card atual é salvo em backup antes." } },
            { "saves.confirmImport", new[] {
                "Replace the game's memory card with this one? The current card is backed up first.",
                "Substituir o memory card do jogo por este? O card atual é salvo em backup antes." } },
            { "saves.backedUp", new[] { "Backup made: {0}", "Backup feito: {0}" } },
            { "saves.replaced", new[] { "The memory card was replaced.", "O memory card foi substituído." } },
            { "saves.replacedBackup", new[] {
                "The memory card was replaced. The old one is in work\\saves\\{0}.",
                "O memory card foi substituído. O antigo está em work\\saves\\{0}." } },
            { "notACard", new[] { "This file is not a PS2 memory card (.ps2).", "Este arquivo não é um memory card do PS2 (.ps2)." } },
            { "language.launcher", new[] { "Launcher language", "Idioma do launcher" } },
            { "language.auto", new[] { "Automatic (Windows)", "Automático (Windows)" } },
            { "language.note", new[] {
                "Takes effect the next time the launcher opens. The game's own language is chosen in the game.",
                "Vale na próxima vez que o launcher abrir. O idioma do próprio jogo é escolhido dentro do jogo." } },
        };

        /// <summary>
        /// Resolves a key to the text for the currently selected language. A known key yields its
        /// entry, for example "play" gives "Play", or "Jogar" when Portuguese is true. An unknown
        /// key is returned unchanged, so "nope" gives "nope" and a misspelled key appears on screen
        /// instead of throwing. A null key is not covered by that fallback: Dictionary.TryGetValue
        /// throws ArgumentNullException for it.
        /// </summary>
        public static string Get(string key) {
            // Declared on its own line because the out variable has to exist before TryGetValue
            // fills it. Inline out declarations are not available to this code.
            string[] pair;
            // Index 1 holds the Portuguese form and index 0 the English one, following the order
            // of every array in the table. Entries must therefore have two elements: a one-element
            // array would only fail, with IndexOutOfRangeException, when Portuguese is true. Only
            // the flag's value at the moment of the call matters.
            return Text.TryGetValue(key, out pair) ? (Portuguese ? pair[1] : pair[0]) : key;
        }

        /// <summary>
        /// Fills the {n} placeholders of the chosen string, in argument order. For example,
        /// Format("download", 12, 300) gives "12 of 300 MB" or "12 de 300 MB", and
        /// Format("step.explore", 2, 5) ends with "(round 2 of up to 5)". "video.scale1" reads only
        /// {1} and {2}, but it still needs three arguments, and any index past the end of args
        /// throws FormatException. Numbers are formatted with the current culture, not the UI
        /// language, so 1.5 GB passed to "lowSpace" may show as "1,5" even in English text. An
        /// unknown key contains no braces, so it comes back unchanged.
        /// </summary>
        public static string Format(string key, params object[] args) { return string.Format(Get(key), args); }
    }
}
