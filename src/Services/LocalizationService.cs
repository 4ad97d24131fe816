/*
 * Translates the interface's fixed texts at runtime among four languages. Texts maps a key to an
 * array of four strings, and the position in each array is the language column chosen by
 * LanguageIndex. T looks up by key, while TranslateLiteral works backwards: it searches every
 * array for text already on screen in any language, so a window can switch from one language to
 * another without knowing its keys. ApplyToVisualTree walks a WPF element tree recursively and
 * sends unbound titles, tooltips, TextBlock text and string content through
 * TranslateDecoratedText, which also handles icon prefixes, a trailing arrow, numbered labels,
 * item counts and page counters. All state is static, and nothing here changes the table after it
 * is built.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MeltaLin.Services;

/// <summary>
/// Traducao em runtime para os textos fixos da interface.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// Only these four codes are recognised by NormalizeLanguage; any other value, including null,
    /// falls back to PortugueseBrazil.
    /// </summary>
    public const string PortugueseBrazil = "pt-BR";
    public const string English = "en-US";
    public const string Spanish = "es-ES";
    public const string French = "fr-FR";

    /// <summary>
    /// Code and display-name pairs, in the same order as the translation columns of Texts:
    /// Portuguese, English, Spanish, French.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Name)> Languages = new List<(string Code, string Name)>
    {
        (PortugueseBrazil, "Português (Brasil)"),
        (English, "English"),
        (Spanish, "Español"),
        (French, "Français")
    };

    /// <summary>
    /// Each array must hold exactly four entries in column order Portuguese, English, Spanish,
    /// French, because T indexes it directly with LanguageIndex and a short array would throw. Keys
    /// are matched ignoring case, so "home" finds the "Home" row. The same string can appear in
    /// more than one row, for example "Voltar" under both Back and Return. In that case
    /// TranslateLiteral uses whichever row it meets first. UpdateConfirmMessage holds {0} and {1}
    /// placeholders for the caller to fill, so every translation of it must keep both.
    /// </summary>
    private static readonly Dictionary<string, string[]> Texts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Home"] = new[] { "Home", "Home", "Inicio", "Accueil" },
        ["Channels"] = new[] { "Canais", "Channels", "Canales", "Chaînes" },
        ["Movies"] = new[] { "Filmes", "Movies", "Películas", "Films" },
        ["Series"] = new[] { "Séries", "Series", "Series", "Séries" },
        ["Lists"] = new[] { "Listas", "Lists", "Listas", "Listes" },
        ["Refresh"] = new[] { "Atualizar", "Refresh", "Actualizar", "Actualiser" },
        ["Settings"] = new[] { "Configurações", "Settings", "Configuración", "Paramètres" },
        ["Logout"] = new[] { "Sair", "Sign out", "Salir", "Déconnexion" },
        ["Login"] = new[] { "Entrar", "Sign in", "Entrar", "Connexion" },
        ["LoginUpper"] = new[] { "ENTRAR", "SIGN IN", "ENTRAR", "CONNEXION" },
        ["Username"] = new[] { "Usuário", "Username", "Usuario", "Utilisateur" },
        ["Password"] = new[] { "Senha", "Password", "Contraseña", "Mot de passe" },
        ["AccessCredentials"] = new[] { "Acesse com usuário e senha", "Sign in with username and password", "Accede con usuario y contraseña", "Connectez-vous avec votre identifiant et mot de passe" },
        ["WhatWatch"] = new[] { "O que deseja assistir?", "What do you want to watch?", "¿Qué quieres ver?", "Que souhaitez-vous regarder ?" },
        ["ContinueWatching"] = new[] { "Continue assistindo", "Continue watching", "Seguir viendo", "Continuer à regarder" },
        ["Favorites"] = new[] { "Favoritos", "Favorites", "Favoritos", "Favoris" },
        ["Categories"] = new[] { "Categorias", "Categories", "Categorías", "Catégories" },
        ["ChooseCategory"] = new[] { "Escolha uma categoria", "Choose a category", "Elige una categoría", "Choisissez une catégorie" },
        ["SelectContent"] = new[] { "Selecione um conteúdo", "Select content", "Selecciona un contenido", "Sélectionnez un contenu" },
        ["NoContentSelected"] = new[] { "Nenhum conteúdo selecionado", "No content selected", "Ningún contenido seleccionado", "Aucun contenu sélectionné" },
        ["Watch"] = new[] { "Assistir", "Watch", "Ver", "Regarder" },
        ["WatchUpper"] = new[] { "ASSISTIR", "WATCH", "VER", "REGARDER" },
        ["Favorite"] = new[] { "Favorito", "Favorite", "Favorito", "Favori" },
        ["Fullscreen"] = new[] { "Tela cheia", "Fullscreen", "Pantalla completa", "Plein écran" },
        ["BackHome"] = new[] { "Voltar para Home", "Back to Home", "Volver al inicio", "Retour à l'accueil" },
        ["Back"] = new[] { "Voltar", "Back", "Volver", "Retour" },
        ["Previous"] = new[] { "Anterior", "Previous", "Anterior", "Précédent" },
        ["Next"] = new[] { "Próxima", "Next", "Siguiente", "Suivant" },
        ["Seasons"] = new[] { "Temporadas", "Seasons", "Temporadas", "Saisons" },
        ["Episodes"] = new[] { "Episódios", "Episodes", "Episodios", "Épisodes" },
        ["Synopsis"] = new[] { "Sinopse", "Synopsis", "Sinopsis", "Synopsis" },
        ["WatchDetails"] = new[] { "Ver detalhes", "View details", "Ver detalles", "Voir les détails" },
        ["PlayEpisode"] = new[] { "Reproduzir episódio", "Play episode", "Reproducir episodio", "Lire l'épisode" },
        ["Loading"] = new[] { "Carregando...", "Loading...", "Cargando...", "Chargement..." },
        ["Player"] = new[] { "PLAYER", "PLAYER", "REPRODUCTOR", "LECTEUR" },
        ["Server"] = new[] { "SERVIDOR", "SERVER", "SERVIDOR", "SERVEUR" },
        ["Expiration"] = new[] { "VENCIMENTO", "EXPIRATION", "VENCIMIENTO", "EXPIRATION" },
        ["All"] = new[] { "Todos", "All", "Todos", "Tous" },
        ["Contents"] = new[] { "conteúdos", "items", "contenidos", "contenus" },
        ["Page"] = new[] { "Página", "Page", "Página", "Page" },
        ["Of"] = new[] { "de", "of", "de", "sur" },
        ["Season"] = new[] { "Temporada", "Season", "Temporada", "Saison" },
        ["Episode"] = new[] { "Episódio", "Episode", "Episodio", "Épisode" },
        ["Live"] = new[] { "AO VIVO", "LIVE", "EN VIVO", "EN DIRECT" },
        ["OpenChannel"] = new[] { "Abrindo canal...", "Opening channel...", "Abriendo canal...", "Ouverture de la chaîne..." },
        ["OpenEpisode"] = new[] { "Abrindo episódio...", "Opening episode...", "Abriendo episodio...", "Ouverture de l'épisode..." },
        ["LoadingContent"] = new[] { "Carregando conteúdo...", "Loading content...", "Cargando contenido...", "Chargement du contenu..." },
        ["LoadingInfo"] = new[] { "Carregando informações...", "Loading information...", "Cargando información...", "Chargement des informations..." },
        ["ContentUnavailable"] = new[] { "Conteúdo temporariamente indisponível", "Content temporarily unavailable", "Contenido temporalmente no disponible", "Contenu temporairement indisponible" },
        ["ChannelUnavailable"] = new[] { "Canal temporariamente indisponível", "Channel temporarily unavailable", "Canal temporalmente no disponible", "Chaîne temporairement indisponible" },
        ["NoPlayContent"] = new[] { "Não foi possível abrir este conteúdo.", "Could not open this content.", "No se pudo abrir este contenido.", "Impossible d'ouvrir ce contenu." },
        ["NoPlayEpisode"] = new[] { "Não foi possível abrir este episódio.", "Could not open this episode.", "No se pudo abrir este episodio.", "Impossible d'ouvrir cet épisode." },
        ["InvalidLink"] = new[] { "Link inválido.", "Invalid link.", "Enlace no válido.", "Lien invalide." },
        ["NoStart"] = new[] { "Não foi possível iniciar.", "Could not start playback.", "No se pudo iniciar.", "Impossible de démarrer." },
        ["InvalidCredentials"] = new[] { "Usuário ou senha inválidos.", "Invalid username or password.", "Usuario o contraseña no válidos.", "Identifiant ou mot de passe invalide." },
        ["EnterCredentials"] = new[] { "Informe usuário e senha.", "Enter username and password.", "Introduce usuario y contraseña.", "Saisissez l'identifiant et le mot de passe." },
        ["NoServer"] = new[] { "Nenhum servidor disponível.", "No server available.", "Ningún servidor disponible.", "Aucun serveur disponible." },
        ["LocatingServer"] = new[] { "Localizando seu servidor...", "Locating your server...", "Buscando tu servidor...", "Recherche de votre serveur..." },
        ["CheckingLists"] = new[] { "Verificando listas disponíveis...", "Checking available lists...", "Comprobando listas disponibles...", "Vérification des listes disponibles..." },
        ["ParentalControl"] = new[] { "Controle dos Pais", "Parental Control", "Control parental", "Contrôle parental" },
        ["ProtectedContent"] = new[] { "CONTEÚDO PROTEGIDO", "PROTECTED CONTENT", "CONTENIDO PROTEGIDO", "CONTENU PROTÉGÉ" },
        ["AdultPinPrompt"] = new[] { "Digite o PIN do Controle dos Pais para acessar conteúdo adulto.", "Enter the Parental Control PIN to access adult content.", "Introduce el PIN del control parental para acceder al contenido para adultos.", "Saisissez le code PIN du contrôle parental pour accéder au contenu adulte." },
        ["WrongPin"] = new[] { "PIN incorreto.", "Incorrect PIN.", "PIN incorrecto.", "Code PIN incorrect." },
        ["Cancel"] = new[] { "Cancelar", "Cancel", "Cancelar", "Annuler" },
        ["Unlock"] = new[] { "Desbloquear", "Unlock", "Desbloquear", "Déverrouiller" },
        ["Close"] = new[] { "Fechar", "Close", "Cerrar", "Fermer" },
        ["Use"] = new[] { "Usar", "Use", "Usar", "Utiliser" },
        ["Switching"] = new[] { "Trocando...", "Switching...", "Cambiando...", "Changement..." },
        ["Connected"] = new[] { "Conectado", "Connected", "Conectado", "Connecté" },
        ["Available"] = new[] { "Disponível", "Available", "Disponible", "Disponible" },
        ["Access"] = new[] { "Acesso", "Access", "Acceso", "Accès" },
        ["Edit"] = new[] { "Editar", "Edit", "Editar", "Modifier" },
        ["Delete"] = new[] { "Excluir", "Delete", "Eliminar", "Supprimer" },
        ["EditAccess"] = new[] { "Editar acesso", "Edit access", "Editar acceso", "Modifier l'accès" },
        ["DeleteAccess"] = new[] { "Remover acesso", "Remove access", "Eliminar acceso", "Supprimer l'accès" },
        ["DeleteAccessQuestion"] = new[] { "Remover este acesso do aplicativo? O usuário não será apagado do painel.", "Remove this access from the app? The user will not be deleted from the server panel.", "¿Eliminar este acceso de la aplicación? El usuario no se eliminará del panel del servidor.", "Supprimer cet accès de l'application ? L'utilisateur ne sera pas supprimé du panneau serveur." },
        ["TestAccess"] = new[] { "Testar acesso", "Test access", "Probar acceso", "Tester l'accès" },
        ["Save"] = new[] { "Salvar", "Save", "Guardar", "Enregistrer" },
        ["Saving"] = new[] { "Salvando...", "Saving...", "Guardando...", "Enregistrement..." },
        ["AccessUpdated"] = new[] { "Acesso atualizado com sucesso.", "Access updated successfully.", "Acceso actualizado correctamente.", "Accès mis à jour avec succès." },
        ["ListChanged"] = new[] { "Lista alterada. Escolha Canais, Filmes ou Séries.", "List changed. Choose Channels, Movies or Series.", "Lista cambiada. Elige Canales, Películas o Series.", "Liste changée. Choisissez Chaînes, Films ou Séries." },
        ["Language"] = new[] { "Idioma", "Language", "Idioma", "Langue" },
        ["ParentalBlock"] = new[] { "Bloquear conteúdo adulto", "Block adult content", "Bloquear contenido para adultos", "Bloquer le contenu adulte" },
        ["CurrentPin"] = new[] { "PIN atual", "Current PIN", "PIN actual", "Code PIN actuel" },
        ["NewPin"] = new[] { "Novo PIN", "New PIN", "Nuevo PIN", "Nouveau PIN" },
        ["ConfirmPin"] = new[] { "Confirmar novo PIN", "Confirm new PIN", "Confirmar nuevo PIN", "Confirmer le nouveau PIN" },
        ["PinRules"] = new[] { "Use de 4 a 8 números.", "Use 4 to 8 digits.", "Usa de 4 a 8 números.", "Utilisez 4 à 8 chiffres." },
        ["SettingsSaved"] = new[] { "Configurações salvas.", "Settings saved.", "Configuración guardada.", "Paramètres enregistrés." },
        ["CurrentPinRequired"] = new[] { "Informe o PIN atual para alterar o Controle dos Pais.", "Enter the current PIN to change Parental Control.", "Introduce el PIN actual para cambiar el control parental.", "Saisissez le code PIN actuel pour modifier le contrôle parental." },
        ["PinsMismatch"] = new[] { "Os novos PINs não conferem.", "The new PINs do not match.", "Los nuevos PIN no coinciden.", "Les nouveaux codes PIN ne correspondent pas." },
        ["InvalidNewPin"] = new[] { "O novo PIN deve ter de 4 a 8 números.", "The new PIN must contain 4 to 8 digits.", "El nuevo PIN debe tener de 4 a 8 números.", "Le nouveau code PIN doit contenir 4 à 8 chiffres." },
        ["AppUpdate"] = new[] { "Atualização do aplicativo", "App update", "Actualización de la aplicación", "Mise à jour de l'application" },
        ["InstalledVersion"] = new[] { "Versão instalada", "Installed version", "Versión instalada", "Version installée" },
        ["CheckUpdates"] = new[] { "Verificar atualização", "Check for updates", "Buscar actualizaciones", "Rechercher une mise à jour" },
        ["CheckingUpdate"] = new[] { "Verificando atualização...", "Checking for updates...", "Buscando actualizaciones...", "Recherche de mise à jour..." },
        ["UpToDate"] = new[] { "Você já está na versão mais recente.", "You already have the latest version.", "Ya tienes la versión más reciente.", "Vous disposez déjà de la dernière version." },
        ["UpdateAvailable"] = new[] { "Nova versão disponível", "New version available", "Nueva versión disponible", "Nouvelle version disponible" },
        ["DownloadInstall"] = new[] { "Baixar e instalar", "Download and install", "Descargar e instalar", "Télécharger et installer" },
        ["DownloadingUpdate"] = new[] { "Baixando atualização...", "Downloading update...", "Descargando actualización...", "Téléchargement de la mise à jour..." },
        ["UpdateError"] = new[] { "Não foi possível verificar a atualização agora.", "Could not check for updates right now.", "No se pudo comprobar la actualización ahora.", "Impossible de vérifier la mise à jour pour le moment." },
        ["UpdateReady"] = new[] { "Atualização baixada. Instalar agora?", "Update downloaded. Install now?", "Actualización descargada. ¿Instalar ahora?", "Mise à jour téléchargée. Installer maintenant ?" },
        ["UpdateConfirmMessage"] = new[] { "Versão instalada: {0}\nNova versão: {1}\n\nBaixar e instalar agora? O aplicativo será reiniciado.", "Installed version: {0}\nNew version: {1}\n\nDownload and install now? The app will restart.", "Versión instalada: {0}\nNueva versión: {1}\n\n¿Descargar e instalar ahora? La aplicación se reiniciará.", "Version installée : {0}\nNouvelle version : {1}\n\nTélécharger et installer maintenant ? L'application va redémarrer." },
        ["UpdateConfirmTitle"] = new[] { "Instalar atualização", "Install update", "Instalar actualización", "Installer la mise à jour" },
        ["UpdateInstalling"] = new[] { "Instalando atualização...", "Installing update...", "Instalando actualización...", "Installation de la mise à jour..." },
        ["Yes"] = new[] { "Sim", "Yes", "Sí", "Oui" },
        ["No"] = new[] { "Não", "No", "No", "Non" },
        ["ServerCountOne"] = new[] { "1 servidor disponível para este acesso", "1 server available for this access", "1 servidor disponible para este acceso", "1 serveur disponible pour cet accès" },
        ["NoSynopsis"] = new[] { "Sinopse não disponível.", "Synopsis unavailable.", "Sinopsis no disponible.", "Synopsis indisponible." },
        ["FilmDetails"] = new[] { "Detalhes do Filme", "Movie details", "Detalles de la película", "Détails du film" },
        ["SeriesDetails"] = new[] { "Detalhes da Série", "Series details", "Detalles de la serie", "Détails de la série" },
        ["MovieType"] = new[] { "FILME", "MOVIE", "PELÍCULA", "FILM" },
        ["SeriesType"] = new[] { "SÉRIE", "SERIES", "SERIE", "SÉRIE" },
        ["ProtectedShort"] = new[] { "Conteúdo protegido", "Protected content", "Contenido protegido", "Contenu protégé" },
        ["ServerSlow"] = new[] { "O servidor demorou para responder. Tente novamente.", "The server took too long to respond. Try again.", "El servidor tardó demasiado en responder. Inténtalo de nuevo.", "Le serveur a mis trop de temps à répondre. Réessayez." },
        ["LoadFolderError"] = new[] { "Não foi possível carregar esta pasta.", "Could not load this folder.", "No se pudo cargar esta carpeta.", "Impossible de charger ce dossier." },
        ["ChannelSlow"] = new[] { "O canal está demorando para responder.", "The channel is taking a while to respond.", "El canal está tardando en responder.", "La chaîne met du temps à répondre." },
        ["EpisodeStillLoading"] = new[] { "O episódio ainda está carregando...", "The episode is still loading...", "El episodio todavía se está cargando...", "L'épisode est toujours en cours de chargement..." },
        ["MovieStillLoading"] = new[] { "O filme ainda está carregando...", "The movie is still loading...", "La película todavía se está cargando...", "Le film est toujours en cours de chargement..." },
        ["Return"] = new[] { "Voltar", "Return", "Volver", "Retour" },
        ["Rating"] = new[] { "Nota", "Rating", "Nota", "Note" },
        ["OpeningUpper"] = new[] { "ABRINDO...", "OPENING...", "ABRIENDO...", "OUVERTURE..." },
        ["LoadingUpper"] = new[] { "CARREGANDO...", "LOADING...", "CARGANDO...", "CHARGEMENT..." },
        ["DragMove"] = new[] { "Arraste aqui para mover", "Drag here to move", "Arrastra aquí para mover", "Faites glisser ici pour déplacer" },
        ["ServerCountMany"] = new[] { "servidores disponíveis para este acesso", "servers available for this access", "servidores disponibles para este acceso", "serveurs disponibles pour cet accès" },
        ["AddLogin"] = new[] { "Adicionar login", "Add login", "Agregar login", "Ajouter un identifiant" },
        ["AddLoginTitle"] = new[] { "Adicionar novo login", "Add new login", "Agregar nuevo login", "Ajouter un nouvel identifiant" },
        ["LoginCountOne"] = new[] { "1 login adicionado", "1 login added", "1 login agregado", "1 identifiant ajouté" },
        ["LoginCountMany"] = new[] { "logins adicionados", "logins added", "logins agregados", "identifiants ajoutés" },
        ["LoginAlreadyAdded"] = new[] { "Este usuário já está adicionado. Use o lápis para editar.", "This username is already added. Use the edit button.", "Este usuario ya está agregado. Usa el botón de editar.", "Cet utilisateur est déjà ajouté. Utilisez le bouton de modification." },
        ["LoginAdded"] = new[] { "Login adicionado com sucesso.", "Login added successfully.", "Login agregado correctamente.", "Identifiant ajouté avec succès." },
        ["NoLoginAvailable"] = new[] { "Nenhum login disponível.", "No login available.", "No hay ningún login disponible.", "Aucun identifiant disponible." },
        ["ServersAvailable"] = new[] { "servidores disponíveis", "servers available", "servidores disponibles", "serveurs disponibles" },
        ["UpdatePrompt"] = new[] {
            "Há uma nova versão do MeltaLin. Deseja abrir Configurações para atualizar?",
            "A new MeltaLin version is available. Open Settings to update?",
            "Hay una nueva versión de MeltaLin. ¿Abrir Configuración para actualizar?",
            "Une nouvelle version de MeltaLin est disponible. Ouvrir les Paramètres pour la mettre à jour ?"
        }

    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "en-us" or "en" become pt-BR. A null or unknown
    /// code also resolves to Portuguese.
    /// </summary>
    public static string NormalizeLanguage(string? language)
    {
        return language switch
        {
            English => English,
            Spanish => Spanish,
            French => French,
            _ => PortugueseBrazil
        };
    }

    /// <summary>
    /// Unknown keys come back unchanged, so a missing entry shows its key in the interface instead
    /// of throwing. For example, T("fr-FR", "Back") gives "Retour", and T("fr-FR", "Nope") gives
    /// "Nope".
    /// </summary>
    public static string T(string language, string key)
    {
        var index = LanguageIndex(language);
        return Texts.TryGetValue(key, out var values) ? values[index] : key;
    }

    /// <summary>
    /// Does a reverse lookup: it scans every row and all four columns, ignoring case, and returns
    /// the target column of the first row that contains the text. Text that is not found is
    /// returned as given. For example, "Filmes" with en-US gives "Movies". Because the result is
    /// the stored form, "FILMES" also gives "Movies", and PreserveCasing in the caller puts the
    /// capitals back.
    /// </summary>
    public static string TranslateLiteral(string language, string? text)
    {
        // Null, empty and whitespace input is returned as it is, so a null text comes back as null
        // despite the non-nullable return type.
        if (string.IsNullOrWhiteSpace(text))
            return text!;

        var index = LanguageIndex(language);
        foreach (var values in Texts.Values)
        {
            // For a string shared by several rows, the result depends on which row the dictionary
            // enumerates first. For example, "Voltar" could come back in English as either "Back"
            // or "Return".
            if (values.Any(value => value.Equals(text, StringComparison.OrdinalIgnoreCase)))
                return values[index];
        }
        return text;
    }

    /// <summary>
    /// Translates the node before its children and changes only properties that are not data-bound,
    /// because assigning a local value would replace the binding. Reverse lookup recognises text in
    /// any of the four languages, so the tree can be translated again later into a different
    /// language.
    /// </summary>
    public static void ApplyToVisualTree(DependencyObject? root, string language)
    {
        if (root == null)
            return;

        // Window titles get only the whole-text lookup, with no prefix, number or casing handling.
        if (root is Window window)
            window.Title = TranslateLiteral(language, window.Title);

        // Only plain string tooltips that are not data-bound are handled; a tooltip that holds an
        // element is left as it is.
        if (root is FrameworkElement fe && !BindingOperations.IsDataBound(fe, FrameworkElement.ToolTipProperty) && fe.ToolTip is string tooltip && !string.IsNullOrWhiteSpace(tooltip))
            fe.ToolTip = TranslateDecoratedText(language, tooltip);

        // Only TextBlocks that are not bound and have visible text are touched. Empty or
        // whitespace text is left alone.
        if (root is TextBlock tb && !BindingOperations.IsDataBound(tb, TextBlock.TextProperty) && !string.IsNullOrWhiteSpace(tb.Text))
            tb.Text = TranslateDecoratedText(language, tb.Text);

        // Non-string content, such as a nested element, is not rewritten here. If that content is
        // part of the visual tree, it is visited later as a descendant.
        if (root is ContentControl cc && !BindingOperations.IsDataBound(cc, ContentControl.ContentProperty) && cc.Content is string content)
            cc.Content = TranslateDecoratedText(language, content);

        int count;
        try
        {
            count = VisualTreeHelper.GetChildrenCount(root);
        }
        catch
        {
            // ignora objetos que nao participam da arvore visual
            return;
        }

        // Each child sits in its own try, so an exception in one subtree does not stop its
        // siblings from being translated. Only children currently in the visual tree are visited,
        // so elements that templates have not yet created are not reached.
        for (var i = 0; i < count; i++)
        {
            try
            {
                ApplyToVisualTree(VisualTreeHelper.GetChild(root, i), language);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Tries its strategies in a fixed order and returns the first result that differs from the
    /// input: the whole text, a known icon prefix, a trailing arrow, a Season, Episode or Rating
    /// word followed by a value, a "&lt;number&gt; items" count, and finally a "Page x of y"
    /// counter. If none applies, the original text is returned.
    /// </summary>
    private static string TranslateDecoratedText(string language, string text)
    {
        var translatedWhole = TranslateLiteral(language, text);
        // The comparison is ordinal, so a result that differs only in case still counts as a
        // translation. For example, "FILMES" to en-US becomes "Movies" and then "MOVIES". When the
        // text is already in the target language, the result equals the input, so the later
        // strategies are tried.
        if (!translatedWhole.Equals(text, StringComparison.Ordinal))
            return PreserveCasing(text, translatedWhole);

        // A prefix must match exactly, including its spaces. The first four prefixes need two
        // spaces, so "↻ Refresh" written with one space matches no prefix. If the remainder of the
        // text has no translation, the loop moves on to the next prefix.
        var prefixes = new[] { "↪  ", "↻  ", "☷  ", "⚙  ", "▶ ", "★ ", "← ", "● ", "↔ " };
        foreach (var prefix in prefixes)
        {
            if (!text.StartsWith(prefix, StringComparison.Ordinal))
                continue;

            var rest = text[prefix.Length..];
            var translatedRest = TranslateLiteral(language, rest);
            if (!translatedRest.Equals(rest, StringComparison.Ordinal))
                return prefix + PreserveCasing(rest, translatedRest);
        }

        if (text.EndsWith(" →", StringComparison.Ordinal))
        {
            // Removes exactly the space and the arrow. For example, "Ver detalhes →" in English
            // becomes "View details →".
            var rest = text[..^2];
            var translatedRest = TranslateLiteral(language, rest);
            if (!translatedRest.Equals(rest, StringComparison.Ordinal))
                return PreserveCasing(rest, translatedRest) + " →";
        }

        // Any text that starts with one of these words in any language, followed by a space, is
        // rewritten with the rest kept verbatim. For example, "Temporada 2" becomes "Season 2",
        // and "Nota 8.1" becomes "Rating 8.1".
        foreach (var key in new[] { "Season", "Episode", "Rating" })
        {
            if (TryTranslatePrefix(language, text, key, out var translated))
                return translated;
        }

        // Works on trimmed text, so any surrounding whitespace is dropped from the counter results
        // below. For example, "120 conteúdos" in English becomes "120 items". "1.200 conteúdos"
        // fails int.TryParse and falls through to the next strategy.
        var trimmed = text.Trim();
        var firstSpace = trimmed.IndexOf(' ');
        if (firstSpace > 0 &&
            int.TryParse(trimmed[..firstSpace], out var count) &&
            MatchesKeyValue(trimmed[(firstSpace + 1)..], "Contents"))
        {
            // The count is written back from the parsed int, so leading zeros are lost: "007
            // items" becomes "7 items".
            return $"{count} {T(language, "Contents")}";
        }

        // Tries every language's word for Page, then every word for Of. For example, "Página 3 de
        // 10" in English becomes "Page 3 of 10". The current and total parts are copied verbatim
        // and are not parsed as numbers.
        foreach (var page in Texts["Page"])
        {
            if (!trimmed.StartsWith(page + " ", StringComparison.OrdinalIgnoreCase))
                continue;

            var rest = trimmed[(page.Length + 1)..];
            foreach (var of in Texts["Of"])
            {
                // Spaces around the word stop it from matching inside another word. For "Página 1
                // de 5", rest is "1 de 5" and the token " de " is found at index 1.
                var token = " " + of + " ";
                var separator = rest.IndexOf(token, StringComparison.OrdinalIgnoreCase);
                // A result of -1 means not found, and 0 would leave an empty current page. Both
                // cases move on to the next word for Of.
                if (separator <= 0)
                    continue;

                var current = rest[..separator];
                var total = rest[(separator + token.Length)..];
                return $"{T(language, "Page")} {current} {T(language, "Of")} {total}";
            }
        }

        return text;
    }

    /// <summary>
    /// Returns false and leaves the text unchanged when no language's word for key, followed by a
    /// space, starts the text. For example, "EPISÓDIO 4" to en-US takes the first eight characters,
    /// "EPISÓDIO", which are all upper case, and so yields "EPISODE 4".
    /// </summary>
    private static bool TryTranslatePrefix(string language, string text, string key, out string translated)
    {
        // Indexing Texts directly throws if the key is missing. The callers here pass only Season,
        // Episode and Rating, which all exist in the table.
        foreach (var prefix in Texts[key])
        {
            var token = prefix + " ";
            if (!text.StartsWith(token, StringComparison.OrdinalIgnoreCase))
                continue;

            var rest = text[token.Length..];
            // PreserveCasing is checked against the prefix as written in the text, not the whole
            // text, so digits and other words after it do not affect casing.
            translated = PreserveCasing(text[..prefix.Length], T(language, key)) + " " + rest;
            return true;
        }

        translated = text;
        return false;
    }

    /// <summary>
    /// Compares the whole string, ignoring case, against every language's value. For example,
    /// "conteúdos" matches Contents, but "conteúdos extras" does not.
    /// </summary>
    private static bool MatchesKeyValue(string text, string key)
    {
        return Texts[key].Any(value => value.Equals(text, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Upper-cases the translation only when the source has at least one letter and every letter is
    /// upper case. For example, "CANAIS" becomes "CHANNELS" and "Canais" becomes "Channels". A
    /// source with no letters, such as "123", keeps the stored form.
    /// </summary>
    private static string PreserveCasing(string source, string translated)
    {
        var letters = source.Where(char.IsLetter).ToArray();
        if (letters.Length > 0 && letters.All(char.IsUpper))
            return translated.ToUpperInvariant();

        return translated;
    }

    /// <summary>
    /// Gives the column in every Texts array. It must stay in step with that array order, and any
    /// code NormalizeLanguage does not recognise maps to column 0.
    /// </summary>
    private static int LanguageIndex(string language)
    {
        return NormalizeLanguage(language) switch
        {
            English => 1,
            Spanish => 2,
            French => 3,
            _ => 0
        };
    }
}
