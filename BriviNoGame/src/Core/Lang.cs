/*
 * Maps each on-screen English phrase to a French and a Spanish text, and serves whichever the
 * engine's translation server picks. The first call to Apply turns the table into two Godot
 * Translation objects and registers them. Every Apply then sets the server's locale. T and F ask
 * the server, so an English locale or a phrase with no entry returns the English key unchanged.
 * FromSystem gives a code for Apply, while Current and Culture read the chosen locale back. Apply
 * must run before T can return French or Spanish, and F formats numbers with the thread's current
 * culture because it passes no provider.
 */
using System.Collections.Generic;
using System.Globalization;

namespace BriviNo.Game.Core;

/// <summary>
/// French and Spanish translation for the whole game. Every scene uses
/// Lang.T("english"): when a translation is missing, the English itself is
/// shown, so a gap never looks broken.
///
/// Translations are compiled in as Godot Translation objects and handed
/// to TranslationServer — no loose .po/.mo files to ship or go missing.
/// </summary>
public static class Lang
{
    // {0},{1}… placeholders must appear in every translation unchanged.
    private static readonly Dictionary<string, (string fr, string es)> Text = new()
    {
        // — Atrium: title, menu, options, intro —
        ["Event Horizon"] = ("Horizon des événements", "Horizonte de sucesos"),
        ["Blue Marble"] = ("Bille bleue", "Canica azul"),
        ["Chronograph"] = ("Chronographe", "Cronógrafo"),
        ["Nebula Glass"] = ("Verre de nébuleuse", "Cristal de nebulosa"),
        ["Solar Forge"] = ("Forge solaire", "Forja solar"),
        ["Comet Trail"] = ("Sillage de comète", "Estela de cometa"),
        ["Sapphire Vortex"] = ("Vortex de saphir", "Vórtice de zafiro"),
        ["Abyssal Pearl"] = ("Perle des abysses", "Perla abisal"),
        ["Eclipse Corona"] = ("Couronne d'éclipse", "Corona de eclipse"),
        ["Gold Stardust"] = ("Poussière d'or", "Polvo de oro"),
        ["Supernova"] = ("Supernova", "Supernova"),
        ["Binary Star"] = ("Étoile double", "Estrella binaria"),
        ["Frostfire"] = ("Feu de givre", "Fuego helado"),
        ["Galactic River"] = ("Rivière galactique", "Río galáctico"),
        ["Pulsar Beacon"] = ("Phare pulsar", "Faro púlsar"),
        ["Galaxy Field"] = ("Champ de galaxies", "Campo de galaxias"),
        ["Magma Crust"] = ("Croûte de magma", "Corteza de magma"),
        ["Star Chart"] = ("Carte du ciel", "Carta estelar"),
        ["Rosette"] = ("Rosette", "Roseta"),
        ["Orrery"] = ("Planétaire", "Planetario"),
        ["Golden Abyss"] = ("Abîme doré", "Abismo dorado"),
        ["Blue World"] = ("Monde bleu", "Mundo azul"),
        ["Heart of the Nebula"] = ("Cœur de la nébuleuse", "Corazón de la nebulosa"),
        ["Hourglass Nebula"] = ("Nébuleuse du Sablier", "Nebulosa del Reloj de Arena"),
        ["Dying Sun"] = ("Soleil mourant", "Sol moribundo"),
        ["Great Comet"] = ("Grande comète", "Gran cometa"),
        ["Sapphire Abyss"] = ("Abîme de saphir", "Abismo de zafiro"),
        ["The Living Deep"] = ("Les abysses vivants", "El abismo viviente"),
        ["Total Eclipse"] = ("Éclipse totale", "Eclipse total"),
        ["Golden Whirlpool"] = ("Tourbillon d'or", "Remolino dorado"),
        ["Star Wreck"] = ("Vestige d'étoile", "Restos de una estrella"),
        ["Twin Abyss"] = ("Abîmes jumeaux", "Abismos gemelos"),
        ["Frozen Moon"] = ("Lune gelée", "Luna helada"),
        ["River of Stars"] = ("Rivière d'étoiles", "Río de estrellas"),
        ["Pulsar"] = ("Pulsar", "Púlsar"),
        ["Galaxies Colliding"] = ("Collision de galaxies", "Galaxias en colisión"),
        ["Molten World"] = ("Monde en fusion", "Mundo fundido"),
        ["Star Cluster"] = ("Amas d'étoiles", "Cúmulo estelar"),
        ["Rose Nebula"] = ("Nébuleuse de la Rose", "Nebulosa de la Rosa"),
        ["Dance of Worlds"] = ("Danse des mondes", "Danza de los mundos"),
        ["Twenty living realms. One board. Every rival in the world."] =
            ("Vingt royaumes vivants. Un échiquier. Tous les rivaux du monde.",
             "Veinte reinos vivos. Un tablero. Todos los rivales del mundo."),
        ["Enter the realm"] = ("Entrez dans le royaume", "Entra en el reino"),
        ["⚔  Play Online — Rated & Rooms"] = ("⚔  Jouer en ligne — classé et salons",
                                                "⚔  Jugar en línea — clasificatorias y salas"),
        ["♞  Play the Computer"] = ("♞  Jouer contre l'ordinateur", "♞  Jugar contra la computadora"),
        ["✦  Training — hints & live evaluation"] = ("✦  Entraînement — indices et évaluation en direct",
                                                      "✦  Entrenamiento — pistas y evaluación en vivo"),
        ["♟  Pass & Play"] = ("♟  Deux joueurs, un écran", "♟  Dos jugadores, una pantalla"),
        ["♗  Chess University — learn & daily puzzle"] = ("♗  Université des échecs — apprendre et défi du jour",
                                                           "♗  Universidad del ajedrez — aprende y reto del día"),
        ["♔  Hall of Legends — greatest games"] = ("♔  Panthéon — les plus grandes parties",
                                                    "♔  Salón de leyendas — las mejores partidas"),
        ["♚  My profile, games & friends"] = ("♚  Mon profil, mes parties et mes amis", "♚  Mi perfil, partidas y amigos"),
        ["Settings"] = ("Réglages", "Ajustes"),
        ["⚙ Settings"] = ("⚙ Réglages", "⚙ Ajustes"),
        ["Quit"] = ("Quitter", "Salir"),
        ["Your BriviNo account"] = ("Votre compte BriviNo", "Tu cuenta de BriviNo"),
        ["Manage account & subscription"] = ("Gérer le compte et l'abonnement", "Gestionar cuenta y suscripción"),
        ["Sign out"] = ("Se déconnecter", "Cerrar sesión"),
        ["Collections"] = ("Collections", "Colecciones"),
        ["Credits & licences"] = ("Crédits et licences", "Créditos y licencias"),
        ["Server: {0}"] = ("Serveur : {0}", "Servidor: {0}"),
        ["Server: offline"] = ("Serveur : hors ligne", "Servidor: sin conexión"),
        ["connected"] = ("connecté", "conectado"),
        ["connecting"] = ("connexion…", "conectando"),
        ["reconnecting"] = ("reconnexion…", "reconectando"),
        ["reconnected"] = ("reconnecté", "reconectado"),
        ["offline"] = ("hors ligne", "sin conexión"),
        ["signed out"] = ("déconnecté", "sesión cerrada"),
        ["online"] = ("en ligne", "en línea"),
        ["playing a game"] = ("en partie", "jugando una partida"),
        ["Signed in as {0}"] = ("Connecté en tant que {0}", "Sesión iniciada como {0}"),
        ["Free"] = ("Gratuit", "Gratis"),
        ["Champion"] = ("Champion", "Campeón"),
        ["Family"] = ("Famille", "Familia"),
        ["New version"] = ("Nouvelle version", "Nueva versión"),
        ["BriviNo {0} is available."] = ("BriviNo {0} est disponible.", "BriviNo {0} está disponible."),
        ["Download the update"] = ("Télécharger la mise à jour", "Descargar la actualización"),
        ["✦  Click or press any key to enter the realms  ✦"] = ("✦  Cliquez ou appuyez sur une touche pour entrer  ✦",
                                                                  "✦  Haz clic o pulsa una tecla para entrar  ✦"),
        ["Welcome to the Realms"] = ("Bienvenue dans les Royaumes", "Bienvenido a los Reinos"),
        ["Sign in to play. Every realm needs an account — free accounts are welcome."] =
            ("Connectez-vous pour jouer. Chaque royaume demande un compte — les comptes gratuits sont les bienvenus.",
             "Inicia sesión para jugar. Cada reino necesita una cuenta — las cuentas gratuitas son bienvenidas."),
        ["Email"] = ("Courriel", "Correo electrónico"),
        ["Password"] = ("Mot de passe", "Contraseña"),
        ["Keep me signed in on this PC"] = ("Rester connecté sur ce PC", "Mantener la sesión en este PC"),
        ["Forgot password?"] = ("Mot de passe oublié ?", "¿Olvidaste tu contraseña?"),
        ["Sign in"] = ("Se connecter", "Iniciar sesión"),
        ["Signing in…"] = ("Connexion…", "Iniciando sesión…"),
        ["New here?  Create your free account on brivino.ca"] =
            ("Nouveau ?  Créez votre compte gratuit sur playhub.example", "¿Eres nuevo?  Crea tu cuenta gratuita en playhub.example"),
        ["Enter your email and password."] = ("Entrez votre courriel et votre mot de passe.", "Escribe tu correo y tu contraseña."),
        ["Wrong email or password."] = ("Courriel ou mot de passe incorrect.", "Correo o contraseña incorrectos."),
        ["Can't reach the BriviNo servers. Check your internet connection and try again — if it keeps happening, the servers may be under maintenance."] =
            ("Impossible de joindre les serveurs de BriviNo. Vérifiez votre connexion Internet et réessayez — si cela continue, les serveurs sont peut-être en maintenance.",
             "No se puede conectar con los servidores de BriviNo. Revisa tu conexión a Internet e inténtalo de nuevo — si sigue pasando, puede que estén en mantenimiento."),
        ["Signed in, but the server didn't send your profile. Try again."] =
            ("Connecté, mais le serveur n'a pas envoyé votre profil. Réessayez.", "Sesión iniciada, pero el servidor no envió tu perfil. Inténtalo de nuevo."),
        ["This account is suspended."] = ("Ce compte est suspendu.", "Esta cuenta está suspendida."),
        ["Language"] = ("Langue", "Idioma"),
        ["Graphics"] = ("Graphismes", "Gráficos"),
        ["Performance\nfastest"] = ("Performance\nle plus rapide", "Rendimiento\nel más rápido"),
        ["Performance"] = ("Performance", "Rendimiento"),
        ["Balanced"] = ("Équilibré", "Equilibrado"),
        ["Ultra"] = ("Ultra", "Ultra"),
        ["fastest"] = ("le plus rapide", "el más rápido"),
        ["recommended"] = ("recommandé", "recomendado"),
        ["all effects"] = ("tous les effets", "todos los efectos"),
        ["Move animation"] = ("Animation des coups", "Animación de las jugadas"),
        ["Fast"] = ("Rapide", "Rápida"),
        ["Normal"] = ("Normale", "Normal"),
        ["Cinematic"] = ("Cinématique", "Cinemática"),
        ["Slow"] = ("Lente", "Lenta"),
        ["Animated hand moves the pieces"] = ("Une main animée déplace les pièces", "Una mano animada mueve las piezas"),
        ["Show legal moves"] = ("Afficher les coups possibles", "Mostrar las jugadas legales"),
        ["Sound"] = ("Son", "Sonido"),
        ["Effects"] = ("Effets", "Efectos"),
        ["Ambience"] = ("Ambiance", "Ambiente"),
        ["Music"] = ("Musique", "Música"),
        ["Save"] = ("Enregistrer", "Guardar"),
        ["Show the tour again"] = ("Revoir la visite guidée", "Ver de nuevo la visita guiada"),
        ["Privacy"] = ("Confidentialité", "Privacidad"),
        ["Terms"] = ("Conditions", "Condiciones"),
        ["Help"] = ("Aide", "Ayuda"),
        ["Stockfish installed"] = ("Stockfish installé", "Stockfish instalado"),
        ["A quick look around — five cards, and you're ready to play."] =
            ("Un petit tour — cinq cartes, et vous êtes prêt à jouer.", "Un vistazo rápido — cinco tarjetas y estarás listo para jugar."),
        ["Play the Computer"] = ("Jouer contre l'ordinateur", "Jugar contra la computadora"),
        ["Stockfish, the strongest chess engine in the world, plays at the level you choose — from Beginner upward. Training mode adds hints and a live evaluation."] =
            ("Stockfish, le moteur d'échecs le plus fort du monde, joue au niveau que vous choisissez — à partir de Débutant. Le mode Entraînement ajoute des indices et une évaluation en direct.",
             "Stockfish, el motor de ajedrez más fuerte del mundo, juega al nivel que elijas — desde Principiante. El modo Entrenamiento añade pistas y una evaluación en vivo."),
        ["Play Online"] = ("Jouer en ligne", "Jugar en línea"),
        ["Rated games against players of your strength, matched with the official FIDE Elo method. Join rooms to chat and to watch live games."] =
            ("Des parties classées contre des joueurs de votre force, appariés selon la méthode Elo officielle de la FIDE. Rejoignez des salons pour discuter et regarder des parties en direct.",
             "Partidas clasificatorias contra jugadores de tu nivel, emparejados con el método Elo oficial de la FIDE. Únete a salas para chatear y ver partidas en vivo."),
        ["Chess University"] = ("Université des échecs", "Universidad del ajedrez"),
        ["New to chess, or teaching a child? Start with First Steps, and solve the daily puzzle to build a streak."] =
            ("Vous débutez, ou vous enseignez à un enfant ? Commencez par Premiers pas, et résolvez le défi du jour pour bâtir une série.",
             "¿Empiezas en el ajedrez o le enseñas a un niño? Comienza con Primeros pasos y resuelve el reto del día para mantener tu racha."),
        ["Collections and legends"] = ("Collections et légendes", "Colecciones y leyendas"),
        ["Change the whole room with the collections at the bottom of the Atrium, and replay the greatest games ever played in the Hall of Legends."] =
            ("Changez toute la pièce avec les collections en bas de l'Atrium, et revivez les plus grandes parties de l'histoire dans le Panthéon.",
             "Cambia toda la sala con las colecciones en la parte inferior del Atrio y revive las mejores partidas de la historia en el Salón de leyendas."),
        ["Skip"] = ("Passer", "Saltar"), ["‹ Back"] = ("‹ Retour", "‹ Atrás"), ["Next ›"] = ("Suivant ›", "Siguiente ›"),
        ["Let's play"] = ("C'est parti", "¡A jugar!"),
        ["Design, programming, art direction and the 3D realms: FenteLio."] =
            ("Conception, programmation, direction artistique et royaumes 3D : FenteLio.",
             "Diseño, programación, dirección de arte y reinos 3D: FenteLio."),

        // — "All rights reserved." et la licence de contenu —
        ["All rights reserved."] =
            ("Tous droits réservés.", "Todos los derechos reservados."),

        ["chess engine (computer opponent, hints, training and the post-game review)"] =
            ("moteur d'échecs (adversaire, indices, entraînement et analyse de partie)",
             "motor de ajedrez (rival, pistas, entrenamiento y análisis de la partida)"),
        ["Stockfish is free software by the Stockfish developers, licensed under the GNU General Public License version 3. BriviNo runs it as a separate, unmodified program."] =
            ("Stockfish est un logiciel libre des développeurs de Stockfish, sous licence GNU GPL version 3. BriviNo l'exécute comme un programme distinct et non modifié.",
             "Stockfish es software libre de los desarrolladores de Stockfish, con licencia GNU GPL versión 3. BriviNo lo ejecuta como un programa aparte y sin modificar."),
        ["Source code:"] = ("Code source :", "Código fuente:"),
        ["licence text: Engines\\Stockfish-Copying.txt in the game folder"] =
            ("texte de la licence : Engines\\Stockfish-Copying.txt dans le dossier du jeu",
             "texto de la licencia: Engines\\Stockfish-Copying.txt en la carpeta del juego"),
        ["Godot also includes third-party components (FreeType, ENet, mbedTLS and others) under their own licences."] =
            ("Godot comprend aussi des composants tiers (FreeType, ENet, mbedTLS et d'autres) sous leurs propres licences.",
             "Godot también incluye componentes de terceros (FreeType, ENet, mbedTLS y otros) con sus propias licencias."),
        ["font by Natanael Gama"] = ("police de Natanael Gama", "tipografía de Natanael Gama"),
        ["font by Rasmus Andersson"] = ("police de Rasmus Andersson", "tipografía de Rasmus Andersson"),
        ["The games in the Hall of Legends were played by the masters named with them; the move records are in the public domain."] =
            ("Les parties du Panthéon ont été jouées par les maîtres nommés avec elles ; les notations sont dans le domaine public.",
             "Las partidas del Salón de leyendas las jugaron los maestros indicados; sus anotaciones son de dominio público."),
        ["Close"] = ("Fermer", "Cerrar"), ["OK"] = ("OK", "Aceptar"),

        // — forfaits payants et SRC —
        ["This is part of Champion and Family. Champion unlocks all 17 collections, every Chess University course, all the legendary games, Stockfish up to Maximum, unlimited rated games, private games and the post-game review."] =
            ("Ceci fait partie de Champion et Famille. Champion débloque les 17 collections, tous les cours de l'Université, toutes les parties légendaires, Stockfish jusqu'au niveau Maximum, les parties classées illimitées, les parties privées et l'analyse d'après-partie.",
             "Esto forma parte de Campeón y Familia. Campeón desbloquea las 17 colecciones, todos los cursos de la Universidad, todas las partidas legendarias, Stockfish hasta Máximo, partidas clasificatorias ilimitadas, partidas privadas y el análisis posterior."),
        ["See the plans"] = ("Voir les forfaits", "Ver los planes"),
        ["I've upgraded"] = ("J'ai mis à niveau", "Ya me he suscrito"),
        ["Checking your account…"] = ("Vérification de votre compte…", "Comprobando tu cuenta…"),
        ["Welcome, Champion! Everything is unlocked."] = ("Bienvenue, Champion ! Tout est débloqué.", "¡Bienvenido, Campeón! Todo está desbloqueado."),
        ["Your account is still on Free. It can take a minute after paying."] = ("Votre compte est encore Gratuit. Cela peut prendre une minute après le paiement.", "Tu cuenta sigue en Gratis. Puede tardar un minuto después de pagar."),
        ["Part of Champion"] = ("Inclus dans Champion", "Incluido en Campeón"),
        ["The {0} collection"] = ("La collection {0}", "La colección {0}"),
        ["The \"{0}\" course"] = ("Le cours « {0} »", "El curso «{0}»"),
        ["Stockfish · {0}"] = ("Stockfish · {0}", "Stockfish · {0}"),
        ["Unlimited rated games"] = ("Parties classées illimitées", "Partidas clasificatorias ilimitadas"),
        ["Post-game review"] = ("Analyse d'après-partie", "Análisis posterior"),
        ["Private games with an invite code"] = ("Parties privées avec code d'invitation", "Partidas privadas con código de invitación"),
        ["♛  Champion"] = ("♛  Champion", "♛  Campeón"),
        ["Become a Champion"] = ("Devenir Champion", "Hazte Campeón"),

        ["Training"] = ("Entraînement", "Entrenamiento"), ["Pass & Play"] = ("Deux joueurs", "Dos jugadores"),
        ["Play as"] = ("Jouer avec", "Jugar con"), ["White"] = ("Blancs", "Blancas"), ["Black"] = ("Noirs", "Negras"), ["Random"] = ("Au hasard", "Al azar"),
        ["Strength (Stockfish UCI_Elo)"] = ("Force (Stockfish UCI_Elo)", "Fuerza (Stockfish UCI_Elo)"), ["Clock"] = ("Pendule", "Reloj"),
        ["Begin"] = ("Commencer", "Empezar"), ["full"] = ("max.", "máx."),
        // noms des niveaux d'adversaire
        ["Beginner"] = ("Débutant", "Principiante"), ["Casual"] = ("Détente", "Casual"), ["Club"] = ("Club", "Club"),
        ["Expert"] = ("Expert", "Experto"), ["Master"] = ("Maître", "Maestro"), ["Maximum"] = ("Maximum", "Máximo"),
        // cadences
        ["Bullet"] = ("Bullet", "Bala"), ["Blitz"] = ("Blitz", "Blitz"), ["Rapid"] = ("Rapide", "Rápidas"), ["Classical"] = ("Classique", "Clásicas"),
        ["Stockfish isn't installed yet, so the built-in engine will play. See Assets/Engines/README.md."] =
            ("Stockfish n'est pas encore installé : le moteur intégré jouera.", "Stockfish aún no está instalado: jugará el motor integrado."),
        ["Live analytics"] = ("Analyse en direct", "Análisis en vivo"), ["Evaluation"] = ("Évaluation", "Evaluación"), ["Evaluation —"] = ("Évaluation —", "Evaluación —"),
        ["balanced"] = ("équilibré", "igualado"), ["White better"] = ("Blancs mieux", "Mejor las blancas"),
        ["Black better"] = ("Noirs mieux", "Mejor las negras"), ["Material even"] = ("Matériel égal", "Material igualado"),
        ["Your average think {0:0.0} s · longest {1:0.0} s · {2} plies"] = ("Votre réflexion moyenne {0:0.0} s · la plus longue {1:0.0} s · {2} demi-coups",
                                                                             "Tu reflexión media {0:0.0} s · la más larga {1:0.0} s · {2} medias jugadas"),
        ["Moves"] = ("Coups", "Jugadas"), ["Chat"] = ("Discussion", "Chat"),
        ["Spectators"] = ("Spectateurs", "Espectadores"), ["spectator"] = ("spectateur", "espectador"),
        ["Message players and spectators…"] = ("Message aux joueurs et aux spectateurs…", "Mensaje a jugadores y espectadores…"),
        ["Chat is available in online games"] = ("Le chat est disponible dans les parties en ligne", "El chat está disponible en las partidas en línea"),
        ["Resign"] = ("Abandonner", "Rendirse"), ["Offer draw"] = ("Proposer nulle", "Ofrecer tablas"),
        ["Take back"] = ("Reprendre", "Deshacer"), ["✦ Hint"] = ("✦ Indice", "✦ Pista"), ["New game"] = ("Nouvelle partie", "Nueva partida"),
        ["Flip"] = ("Retourner", "Girar"), ["Copy PGN"] = ("Copier le PGN", "Copiar PGN"),
        ["Hand: on"] = ("Main : oui", "Mano: sí"), ["Hand: off"] = ("Main : non", "Mano: no"),
        ["Collection ›"] = ("Collection ›", "Colección ›"),
        ["Leave"] = ("Quitter", "Salir"),

        // — flux de jeu : propositions de nulle, fin de partie, analyse —
        ["Your opponent offers a draw"] = ("Votre adversaire propose la nulle", "Tu rival ofrece tablas"),
        ["Accept"] = ("Accepter", "Aceptar"), ["Decline"] = ("Refuser", "Rechazar"),
        ["Play again"] = ("Rejouer", "Jugar otra vez"), ["Back to the Hall"] = ("Retour au Hall", "Volver a la Sala"),
        ["Look at the board"] = ("Voir l'échiquier", "Ver el tablero"),
        ["✦ Game review"] = ("✦ Analyse de la partie", "✦ Análisis de la partida"),
        ["✦ Game review  ♛"] = ("✦ Analyse de la partie  ♛", "✦ Análisis de la partida  ♛"),
        ["Resign this game?"] = ("Abandonner cette partie ?", "¿Rendirte en esta partida?"),
        ["Keep playing"] = ("Continuer", "Seguir jugando"),
        ["Promote to"] = ("Promouvoir en", "Promocionar a"),
        ["{0} watching"] = ("{0} spectateurs", "{0} mirando"),
        ["Report or block opponent"] = ("Signaler ou bloquer l'adversaire", "Denunciar o bloquear al rival"),
        ["{0} lost their connection. If they're not back in {1} s, you win the game."] =
            ("{0} a perdu la connexion. S'il ne revient pas d'ici {1} s, vous gagnez la partie.",
             "{0} perdió la conexión. Si no vuelve en {1} s, ganas la partida."),
        ["{0} wins"] = ("{0} gagne", "Gana {0}"), ["Draw"] = ("Nulle", "Tablas"),
        ["by checkmate"] = ("par échec et mat", "por jaque mate"), ["by resignation"] = ("par abandon", "por abandono"),
        ["on time"] = ("au temps", "por tiempo"), ["by stalemate"] = ("par pat", "por ahogado"),
        ["by threefold repetition"] = ("par triple répétition", "por triple repetición"),
        ["by the 50-move rule"] = ("par la règle des 50 coups", "por la regla de los 50 movimientos"),
        ["by insufficient material"] = ("par matériel insuffisant", "por material insuficiente"),
        ["by agreement"] = ("d'un commun accord", "de común acuerdo"),
        ["— time out, but no mating material"] = ("— temps écoulé, mais pas de matériel pour mater", "— sin tiempo, pero sin material para dar mate"),
        ["— the opponent left the game"] = ("— l'adversaire a quitté la partie", "— el rival abandonó la partida"),
        ["— game aborted"] = ("— partie annulée", "— partida anulada"),
        ["— the opponent resigned"] = ("— l'adversaire a abandonné", "— el rival se rindió"),
        ["Game aborted"] = ("Partie annulée", "Partida anulada"),
        ["Game aborted — a first move wasn't played in time. No rating change."] = ("Partie annulée — un premier coup n'a pas été joué à temps. Classement inchangé.",
                                                                                    "Partida anulada — no se hizo una primera jugada a tiempo. Sin cambio de puntuación."),
        ["Rating {0} → {1}"] = ("Classement {0} → {1}", "Puntuación {0} → {1}"),
        ["Connection problem:"] = ("Problème de connexion :", "Problema de conexión:"),
        // — analyse d'après-partie —
        ["Game review"] = ("Analyse de la partie", "Análisis de la partida"), ["Stockfish is checking every move…"] = ("Stockfish vérifie chaque coup…", "Stockfish revisa cada jugada…"),
        ["Review complete."] = ("Analyse terminée.", "Análisis completo."), ["you"] = ("vous", "tú"), ["accuracy"] = ("précision", "precisión"),
        ["inaccuracies"] = ("imprécisions", "imprecisiones"), ["mistakes"] = ("erreurs", "errores"), ["blunders"] = ("gaffes", "errores graves"),
        ["Best move"] = ("Meilleur coup", "Mejor jugada"), ["Good"] = ("Bon", "Buena"), ["Inaccuracy"] = ("Imprécision", "Imprecisión"),
        ["Mistake"] = ("Erreur", "Error"), ["Blunder"] = ("Gaffe", "Error grave"), ["better was"] = ("mieux :", "mejor era"),
        ["The review stopped:"] = ("L'analyse s'est arrêtée :", "El análisis se detuvo:"),
        ["There aren't enough moves in this game to review."] = ("Il n'y a pas assez de coups à analyser dans cette partie.", "No hay suficientes jugadas para analizar."),
        ["The review needs Stockfish, which isn't installed with this copy of the game. Reinstall BriviNo from brivino.ca."] =
            ("L'analyse a besoin de Stockfish, qui n'est pas installé avec cette copie du jeu. Réinstallez BriviNo depuis playhub.example.", "El análisis necesita Stockfish, que no está instalado con esta copia del juego. Reinstala BriviNo desde playhub.example."),
        // — hall social, liaison des défis —
        ["The Royal Hall"] = ("Le Hall royal", "La Sala real"),
        ["‹ Atrium"] = ("‹ Atrium", "‹ Atrio"),
        ["♛  Leaderboard"] = ("♛  Classement", "♛  Clasificación"),
        ["♚  Friends"] = ("♚  Amis", "♚  Amigos"), ["Quick match · FIDE Elo"] = ("Partie rapide · Elo FIDE", "Partida rápida · Elo FIDE"),
        ["Rated game"] = ("Partie classée", "Partida clasificatoria"), ["Find opponent"] = ("Trouver un adversaire", "Buscar rival"),
        ["Cancel search"] = ("Annuler la recherche", "Cancelar búsqueda"),
        ["Pairing starts within ±50 Elo and widens by 50 every 3 s, up to the FIDE 400-point limit."] =
            ("L'appariement commence à ±50 Elo et s'élargit de 50 toutes les 3 s, jusqu'à la limite FIDE de 400 points.",
             "El emparejamiento empieza a ±50 Elo y se amplía 50 cada 3 s, hasta el límite FIDE de 400 puntos."),
        ["Search rooms…"] = ("Chercher un salon…", "Buscar salas…"), ["All"] = ("Tous", "Todas"),
        ["Busiest"] = ("Les plus actifs", "Más activas"), ["Most watched"] = ("Les plus regardés", "Más vistas"),
        ["Newest"] = ("Les plus récents", "Más nuevas"), ["Near my rating"] = ("Près de mon classement", "Cerca de mi puntuación"),
        ["+ Create room"] = ("+ Créer un salon", "+ Crear sala"), ["Rooms"] = ("Salons", "Salas"), ["Choose a room"] = ("Choisissez un salon", "Elige una sala"),
        ["Tables in play"] = ("Tables en jeu", "Mesas en juego"), ["Room chat"] = ("Discussion du salon", "Chat de la sala"),
        ["Say something nice…"] = ("Dites quelque chose de gentil…", "Di algo amable…"), ["Watch"] = ("Regarder", "Ver"),
        ["No games yet — queue up and be the first."] = ("Aucune partie pour l'instant — lancez une recherche et soyez le premier.",
                                                          "Aún no hay partidas — busca rival y sé el primero."),
        ["Open to all ratings"] = ("Ouvert à tous les classements", "Abierta a todas las puntuaciones"), ["Rated"] = ("Classée", "Clasificatoria"),
        ["casual"] = ("amicale", "amistosa"), ["OFFLINE — SIGN IN TO SEE ROOMS"] = ("HORS LIGNE — CONNECTEZ-VOUS POUR VOIR LES SALONS", "SIN CONEXIÓN — INICIA SESIÓN PARA VER LAS SALAS"),
        ["Sign in on the Atrium first."] = ("Connectez-vous d'abord à l'Atrium.", "Primero inicia sesión en el Atrio."),
        ["Not signed in"] = ("Non connecté", "Sin sesión"), ["Sign in on the Atrium to play online"] = ("Connectez-vous à l'Atrium pour jouer en ligne", "Inicia sesión en el Atrio para jugar en línea"),
        ["Searching {0} · {1} · you {2}"] = ("Recherche {0} · {1} · vous {2}", "Buscando {0} · {1} · tú {2}"),
        ["Window {0}–{1} (±{2}) · {3} s · {4} in the pool"] = ("Fenêtre {0}–{1} (±{2}) · {3} s · {4} en attente", "Ventana {0}–{1} (±{2}) · {3} s · {4} esperando"),
        ["{0} rooms  ·  {1} players seated"] = ("{0} salons  ·  {1} joueurs assis", "{0} salas  ·  {1} jugadores sentados"),
        ["W {0} / D {1} / L {2}"] = ("V {0} / N {1} / D {2}", "G {0} / T {1} / P {2}"),
        ["Connection restored — press Find opponent again."] = ("Connexion rétablie — appuyez de nouveau sur Trouver un adversaire.", "Conexión restablecida — pulsa de nuevo Buscar rival."),
        ["Create a room"] = ("Créer un salon", "Crear una sala"), ["Room name"] = ("Nom du salon", "Nombre de la sala"),
        ["Min"] = ("Min", "Mín"), ["Max"] = ("Max", "Máx"), ["Subscribers only"] = ("Abonnés seulement", "Solo suscriptores"),
        ["Create"] = ("Créer", "Crear"), ["My room"] = ("Mon salon", "Mi sala"),
        ["Leaderboard"] = ("Classement", "Clasificación"), ["Loading…"] = ("Chargement…", "Cargando…"),
        ["No rated games yet in this pool."] = ("Aucune partie classée dans cette catégorie pour l'instant.", "Aún no hay partidas clasificatorias en esta categoría."),
        ["SIGN IN TO SEE THE LEADERBOARD"] = ("CONNECTEZ-VOUS POUR VOIR LE CLASSEMENT", "INICIA SESIÓN PARA VER LA CLASIFICACIÓN"),
        ["Plan: {0}"] = ("Forfait : {0}", "Plan: {0}"), ["Manage on brivino.ca"] = ("Gérer sur playhub.example", "Gestionar en playhub.example"),
        ["‹  Back"] = ("‹  Retour", "‹  Atrás"), ["Ratings"] = ("Classements", "Puntuaciones"),
        ["My games"] = ("Mes parties", "Mis partidas"), ["Friends"] = ("Amis", "Amigos"),
        ["{0} wins · {1} draws · {2} losses"] = ("{0} victoires · {1} nulles · {2} défaites", "{0} victorias · {1} tablas · {2} derrotas"),
        ["peak {0}"] = ("sommet {0}", "máximo {0}"), ["{0} games"] = ("{0} parties", "{0} partidas"),
        ["A ? means the rating is provisional (fewer than 30 games): it moves faster (FIDE K = 40)."] =
            ("Un ? signifie que le classement est provisoire (moins de 30 parties) : il bouge plus vite (FIDE K = 40).",
             "Un ? indica una puntuación provisional (menos de 30 partidas): cambia más rápido (FIDE K = 40)."),
        ["Rating history"] = ("Historique du classement", "Historial de puntuación"), ["Rating history · {0}"] = ("Historique du classement · {0}", "Historial de puntuación · {0}"),
        ["Play a few rated games in this time control to see your rating history."] = ("Jouez quelques parties classées à cette cadence pour voir l'historique de votre classement.",
                                                                                        "Juega algunas partidas clasificatorias a este ritmo para ver tu historial."),
        ["No games yet. Your online games will appear here."] = ("Aucune partie pour l'instant. Vos parties en ligne apparaîtront ici.", "Aún no hay partidas. Tus partidas en línea aparecerán aquí."),
        ["Show more"] = ("Afficher plus", "Mostrar más"),
        ["Won"] = ("Gagnée", "Ganada"), ["Lost"] = ("Perdue", "Perdida"), ["Aborted"] = ("Annulée", "Anulada"),
        ["vs {0}"] = ("contre {0}", "contra {0}"), ["Replay"] = ("Revoir", "Repetir"), ["Review"] = ("Analyser", "Analizar"),
        ["Played on {0} · {1} {2} · {3}"] = ("Jouée le {0} · {1} {2} · {3}", "Jugada el {0} · {1} {2} · {3}"), ["Result: {0} ({1})"] = ("Résultat : {0} ({1})", "Resultado: {0} ({1})"),
        ["{0} vs {1}"] = ("{0} contre {1}", "{0} contra {1}"), ["Your games"] = ("Vos parties", "Tus partidas"),
        ["Player name"] = ("Nom du joueur", "Nombre del jugador"), ["+ Add friend"] = ("+ Ajouter un ami", "+ Añadir amigo"),
        ["Add friends by their player name to see when they're online and challenge them."] = ("Ajoutez des amis par leur nom de joueur pour voir quand ils sont en ligne et les défier.",
                                                                                                "Añade amigos por su nombre de jugador para ver cuándo están en línea y retarlos."),
        ["Challenge"] = ("Défier", "Retar"), ["Remove"] = ("Retirer", "Quitar"),
        ["Private game with an invite code"] = ("Partie privée avec un code d'invitation", "Partida privada con código de invitación"),
        ["Create a code and send it to anyone: the first to enter it plays you."] =
            ("Créez un code et envoyez-le à qui vous voulez : le premier qui l'entre joue contre vous.", "Crea un código y envíalo a quien quieras: el primero que lo escriba jugará contigo."),
        ["Enter a code"] = ("Entrez un code", "Escribe un código"), ["Create invite code"] = ("Créer un code d'invitation", "Crear código de invitación"),
        ["Join"] = ("Rejoindre", "Unirse"), ["Joining…"] = ("Connexion à la partie…", "Uniéndose…"),
        ["Your code: {0}  — valid 15 minutes. Waiting for your friend…"] = ("Votre code : {0}  — valable 15 minutes. En attente de votre ami…",
                                                                              "Tu código: {0}  — válido 15 minutos. Esperando a tu amigo…"),
        ["Your friend joined — the game is starting."] = ("Votre ami est arrivé — la partie commence.", "Tu amigo se unió — la partida empieza."),
        ["The code was cancelled."] = ("Le code a été annulé.", "El código se canceló."),
        ["Blocked players"] = ("Joueurs bloqués", "Jugadores bloqueados"),
        ["Nobody. Block a player from their name in a chat."] = ("Personne. Bloquez un joueur en cliquant sur son nom dans une discussion.", "Nadie. Bloquea a un jugador desde su nombre en un chat."),
        ["Unblock"] = ("Débloquer", "Desbloquear"),

        // — messages de session, dialogues, suivi des défis, modération —
        ["Challenge sent to {0}…"] = ("Défi envoyé à {0}…", "Reto enviado a {0}…"),
        ["Create an invite code"] = ("Créer un code d'invitation", "Crear un código de invitación"),
        ["Challenge {0}"] = ("Défier {0}", "Retar a {0}"), ["You play"] = ("Vous jouez", "Juegas con"),
        ["Cancel"] = ("Annuler", "Cancelar"),
        ["Create code"] = ("Créer le code", "Crear código"), ["Send challenge"] = ("Envoyer le défi", "Enviar reto"),
        ["{0} ({1}) challenges you"] = ("{0} ({1}) vous défie", "{0} ({1}) te reta"),
        ["Added to your friends."] = ("Ajouté à vos amis.", "Añadido a tus amigos."),
        ["Block"] = ("Bloquer", "Bloquear"),
        ["Blocked: you won't see their messages or challenges."] = ("Bloqué : vous ne verrez plus ses messages ni ses défis.",
                                                                    "Bloqueado: no verás sus mensajes ni sus retos."),
        ["Report to the moderators"] = ("Signaler aux modérateurs", "Denunciar a los moderadores"),
        ["Rude or abusive chat"] = ("Propos grossiers ou abusifs", "Chat grosero u ofensivo"), ["Cheating"] = ("Triche", "Trampas"),
        ["Inappropriate name"] = ("Nom inapproprié", "Nombre inapropiado"), ["Something else"] = ("Autre chose", "Otra cosa"),
        ["What happened? (optional)"] = ("Que s'est-il passé ? (facultatif)", "¿Qué pasó? (opcional)"),
        ["Send report"] = ("Envoyer le signalement", "Enviar denuncia"), ["Thank you. A moderator will look at it."] = ("Merci. Un modérateur va l'examiner.", "Gracias. Un moderador lo revisará."),
        // — leçons : dialogues et parcours —
        ["Learn to play — from your very first move to famous checkmates."] = ("Apprenez à jouer — de votre tout premier coup aux mats célèbres.",
                                                                                "Aprende a jugar — desde tu primera jugada hasta mates famosos."),
        ["★ {0} / {1} stars earned"] = ("★ {0} / {1} étoiles gagnées", "★ {0} / {1} estrellas ganadas"),
        ["Daily puzzle"] = ("Défi du jour", "Reto del día"), ["Daily Puzzle"] = ("Défi du jour", "Reto del día"),
        ["✦ Streak: {0} day"] = ("✦ Série : {0} jour", "✦ Racha: {0} día"), ["✦ Streak: {0} days"] = ("✦ Série : {0} jours", "✦ Racha: {0} días"),
        ["solved today ✓"] = ("résolu aujourd'hui ✓", "resuelto hoy ✓"),
        ["Solve it again"] = ("Le refaire", "Resolver otra vez"),
        ["►  Solve today's puzzle"] = ("►  Résoudre le défi du jour", "►  Resolver el reto de hoy"),
        ["Start"] = ("Commencer", "Empezar"), ["Continue"] = ("Continuer", "Continuar"), ["Play"] = ("Jouer", "Jugar"),
        ["Locked"] = ("Verrouillé", "Bloqueado"),

        // — leçons : panthéon des légendes —
        ["Hall of Legends"] = ("Panthéon", "Salón de leyendas"),
        ["BriviNo presents"] = ("BriviNo présente", "BriviNo presenta"),
        ["{0} of the greatest games ever played — replayed move by move, with the story behind every brilliant blow."] = ("{0} des plus grandes parties de l'histoire — rejouées coup par coup, avec l'histoire de chaque coup brillant.",
                                                                                                                           "{0} de las mejores partidas de la historia — repetidas jugada a jugada, con la historia de cada golpe brillante."),
        ["{0} era"] = ("Époque {0}", "Época {0}"), ["Romantic"] = ("romantique", "romántica"), ["Hypermodern"] = ("hypermoderne", "hipermoderna"),
        ["Soviet School"] = ("de l'école soviétique", "de la escuela soviética"), ["Modern"] = ("moderne", "moderna"),
        ["Machine Age"] = ("des machines", "de las máquinas"), ["watched ✓"] = ("vue ✓", "vista ✓"),
        ["{0} moves"] = ("{0} coups", "{0} jugadas"), ["►  Watch the replay"] = ("►  Voir la partie", "►  Ver la partida"),
        ["Moves — click to jump"] = ("Coups — cliquez pour y aller", "Jugadas — haz clic para saltar"),
        ["►  Play"] = ("►  Lecture", "►  Reproducir"), ["❚❚  Pause"] = ("❚❚  Pause", "❚❚  Pausa"),
        ["↺  Replay"] = ("↺  Revoir", "↺  Repetir"), ["♞ Play from here"] = ("♞ Jouer à partir d'ici", "♞ Jugar desde aquí"),
        ["↺ Watch again"] = ("↺ Revoir", "↺ Ver de nuevo"), ["Starting position"] = ("Position de départ", "Posición inicial"),

        // — leçons : déroulement des leçons —
        ["‹ University"] = ("‹ Université", "‹ Universidad"), ["‹ Levels"] = ("‹ Niveaux", "‹ Niveles"),
        ["↺ Restart"] = ("↺ Recommencer", "↺ Reiniciar"), ["↺ Try again"] = ("↺ Réessayer", "↺ Intentar de nuevo"),
        ["Next level ›"] = ("Niveau suivant ›", "Siguiente nivel ›"), ["◉ Show danger"] = ("◉ Montrer le danger", "◉ Mostrar el peligro"),
        ["◉ Hide danger"] = ("◉ Cacher le danger", "◉ Ocultar el peligro"),
        ["Great job!"] = ("Bravo !", "¡Buen trabajo!"), ["Well played!"] = ("Bien joué !", "¡Bien jugado!"), ["Superb!"] = ("Superbe !", "¡Soberbio!"),
        ["Magnificent!"] = ("Magnifique !", "¡Magnífico!"), ["Brilliant!"] = ("Brillant !", "¡Brillante!"),
        ["Champion move!"] = ("Coup de champion !", "¡Jugada de campeón!"), ["You did it!"] = ("Vous avez réussi !", "¡Lo lograste!"), ["Oops!"] = ("Oups !", "¡Uy!"),
        ["Perfect — three stars!"] = ("Parfait — trois étoiles !", "¡Perfecto — tres estrellas!"), ["Done"] = ("Terminé", "Hecho"),
        ["Find the checkmate!"] = ("Trouvez l'échec et mat !", "¡Encuentra el jaque mate!"),
        ["Click your piece, then click where it should go!"] = ("Cliquez sur votre pièce, puis là où elle doit aller !", "¡Haz clic en tu pieza y luego donde debe ir!"),
        ["Read the tip, then make your move!"] = ("Lisez le conseil, puis jouez votre coup !", "¡Lee el consejo y haz tu jugada!"),
        ["Solve it without mistakes or hints for three stars."] = ("Résolvez-le sans erreur ni indice pour trois étoiles.", "Resuélvelo sin errores ni pistas para ganar tres estrellas."),
        ["Not checkmate — the king can still escape. Look again!"] = ("Pas mat — le roi peut encore s'échapper. Regardez encore !", "No es mate — el rey aún puede escapar. ¡Mira otra vez!"),
        ["Not this time — read the tip and try again."] = ("Pas cette fois — lisez le conseil et réessayez.", "Esta vez no — lee el consejo e inténtalo de nuevo."),
        ["Good move! Now finish it."] = ("Bon coup ! Maintenant, terminez.", "¡Buena jugada! Ahora termínalo."),
        ["Close, but the defender gets away. Try another idea!"] = ("Presque, mais le défenseur s'échappe. Essayez une autre idée !", "Casi, pero el defensor escapa. ¡Prueba otra idea!"),
        ["Hint: the glowing piece goes to the marked square."] = ("Indice : la pièce qui brille va sur la case marquée.", "Pista: la pieza que brilla va a la casilla marcada."),
        ["Hmm, no hint from here — try Restart."] = ("Hum, pas d'indice d'ici — essayez Recommencer.", "Mmm, no hay pista desde aquí — prueba Reiniciar."),
        ["No moves left!"] = ("Plus de coups !", "¡No quedan jugadas!"),
        ["The computer is thinking…"] = ("L'ordinateur réfléchit…", "La computadora está pensando…"), ["Thinking…"] = ("Réflexion…", "Pensando…"),
        ["At the Royal Banquet every move must capture something!"] = ("Au Banquet royal, chaque coup doit capturer quelque chose !", "¡En el Banquete real cada jugada debe capturar algo!"),
        ["Bon appétit! Every move must be a capture."] = ("Bon appétit ! Chaque coup doit être une prise.", "¡Buen provecho! Cada jugada debe ser una captura."),
        ["Nothing left to capture from here — the order matters. Try again!"] = ("Plus rien à capturer d'ici — l'ordre compte. Réessayez !", "Ya no queda nada que capturar desde aquí — el orden importa. ¡Inténtalo de nuevo!"),
        ["Goal: capture every black piece — every move must capture"] = ("But : capturer toutes les pièces noires — chaque coup doit capturer", "Objetivo: captura todas las piezas negras — cada jugada debe capturar"),
        ["Goal: get a pawn to the other side first"] = ("But : amener un pion de l'autre côté en premier", "Objetivo: lleva primero un peón al otro lado"),
        ["Goal: play the secret move"] = ("But : jouer le coup secret", "Objetivo: haz la jugada secreta"),
        ["Knights jump in an L shape: two squares, then one to the side."] = ("Les cavaliers sautent en L : deux cases, puis une sur le côté.", "Los caballos saltan en L: dos casillas y luego una a un lado."),
        ["March the pawn all the way to the last row!"] = ("Avancez le pion jusqu'à la dernière rangée !", "¡Avanza el peón hasta la última fila!"),
        ["The pawn is stuck — pawns only move forward."] = ("Le pion est bloqué — les pions n'avancent que vers l'avant.", "El peón está bloqueado — los peones solo avanzan."),
        ["Capture the black pawn en passant: move diagonally to the square right behind it."] = ("Prenez le pion noir en passant : avancez en diagonale sur la case juste derrière lui.",
                                                                                                  "Captura el peón negro al paso: muévete en diagonal a la casilla justo detrás de él."),
        ["Try castling: click the king, then the square two steps to the right."] = ("Essayez de roquer : cliquez sur le roi, puis sur la case deux pas à droite.", "Prueba el enroque: haz clic en el rey y luego en la casilla dos pasos a la derecha."),
        ["Try castling to the left: click the king, then the square two steps to the left."] = ("Essayez de roquer à gauche : cliquez sur le roi, puis sur la case deux pas à gauche.",
                                                                                               "Prueba el enroque a la izquierda: haz clic en el rey y luego en la casilla dos pasos a la izquierda."),
        ["You play White. Push your pawns — good luck!"] = ("Vous jouez les Blancs. Poussez vos pions — bonne chance !", "Juegas con blancas. Avanza tus peones — ¡suerte!"),
        ["The computer's pawn broke through! Try again."] = ("Le pion de l'ordinateur a percé ! Réessayez.", "¡El peón de la computadora pasó! Inténtalo de nuevo."),
        ["You have no moves left — blocked! Try again."] = ("Vous n'avez plus de coups — bloqué ! Réessayez.", "No te quedan jugadas — ¡bloqueado! Inténtalo de nuevo."),
        ["Pawn General"] = ("Général des pions", "General de peones"), ["A pawn can become something stronger."] = ("Un pion peut devenir plus fort.", "Un peón puede convertirse en algo más fuerte."),
        ["First a quiet queen move — then mate cannot be stopped."] = ("D'abord un coup tranquille de la dame — ensuite le mat est inévitable.", "Primero una jugada tranquila de la dama — luego el mate es imparable."),
        ["Start with a check by your queen."] = ("Commencez par un échec avec votre dame.", "Empieza con un jaque de tu dama."),
        ["Your queen can finish the game."] = ("Votre dame peut terminer la partie.", "Tu dama puede terminar la partida."),
        ["Your queen captures — and it's mate."] = ("Votre dame prend — et c'est mat.", "Tu dama captura — y es mate."),
        ["First a quiet rook move — then mate cannot be stopped."] = ("D'abord un coup tranquille du tour — ensuite le mat est inévitable.", "Primero una jugada tranquila de la torre — luego el mate es imparable."),
        ["Start with a check by your rook."] = ("Commencez par un échec avec votre tour.", "Empieza con un jaque de tu torre."),
        ["Your rook can finish the game."] = ("Votre tour peut terminer la partie.", "Tu torre puede terminar la partida."),
        ["Your rook captures — and it's mate."] = ("Votre tour prend — et c'est mat.", "Tu torre captura — y es mate."),
        ["First a quiet bishop move — then mate cannot be stopped."] = ("D'abord un coup tranquille du fou — ensuite le mat est inévitable.", "Primero una jugada tranquila de el alfil — luego el mate es imparable."),
        ["Start with a check by your bishop."] = ("Commencez par un échec avec votre fou.", "Empieza con un jaque de tu alfil."),
        ["Your bishop can finish the game."] = ("Votre fou peut terminer la partie.", "Tu alfil puede terminar la partida."),
        ["Your bishop captures — and it's mate."] = ("Votre fou prend — et c'est mat.", "Tu alfil captura — y es mate."),
        ["First a quiet knight move — then mate cannot be stopped."] = ("D'abord un coup tranquille du cavalier — ensuite le mat est inévitable.", "Primero una jugada tranquila de el caballo — luego el mate es imparable."),
        ["Start with a check by your knight."] = ("Commencez par un échec avec votre cavalier.", "Empieza con un jaque de tu caballo."),
        ["Your knight can finish the game."] = ("Votre cavalier peut terminer la partie.", "Tu caballo puede terminar la partida."),
        ["Your knight captures — and it's mate."] = ("Votre cavalier prend — et c'est mat.", "Tu caballo captura — y es mate."),
        ["First a quiet pawn move — then mate cannot be stopped."] = ("D'abord un coup tranquille du pion — ensuite le mat est inévitable.", "Primero una jugada tranquila de el peón — luego el mate es imparable."),
        ["Start with a check by your pawn."] = ("Commencez par un échec avec votre pion.", "Empieza con un jaque de tu peón."),
        ["Your pawn can finish the game."] = ("Votre pion peut terminer la partie.", "Tu peón puede terminar la partida."),
        ["Your pawn captures — and it's mate."] = ("Votre pion prend — et c'est mat.", "Tu peón captura — y es mate."),

        // noms des leçons
        ["A Quick Finish"] = ("Une fin rapide", "Un final rápido"), ["Checkmate in One"] = ("Mat en un", "Mate en uno"), ["End It Here"] = ("Finissez-en ici", "Termina aquí"),
        ["Force the Win"] = ("Forcez la victoire", "Fuerza la victoria"), ["Mate in Two"] = ("Mat en deux", "Mate en dos"), ["No Escape"] = ("Aucune issue", "Sin escapatoria"),
        ["One Move to Glory"] = ("Un coup vers la gloire", "Una jugada hacia la gloria"), ["Precise Finish"] = ("Une fin précise", "Un final preciso"),
        ["Royal Hunt"] = ("Chasse royale", "Caza real"), ["Strike Now"] = ("Frappez maintenant", "Ataca ahora"), ["The Final Blow"] = ("Le coup final", "El golpe final"),
        ["The Last Word"] = ("Le dernier mot", "La última palabra"), ["The Net Closes"] = ("Le filet se referme", "La red se cierra"), ["The Quiet Setup"] = ("La préparation tranquille", "La preparación tranquila"),
        ["Two Steps to Mate"] = ("Deux pas vers le mat", "Dos pasos hacia el mate"), ["Two-Move Trap"] = ("Le piège en deux coups", "La trampa en dos jugadas"),
        ["White to move — mate in 1"] = ("Les Blancs jouent — mat en 1", "Juegan blancas — mate en 1"), ["Black to move — mate in 1"] = ("Les Noirs jouent — mat en 1", "Juegan negras — mate en 1"),
        ["White to move — mate in 2"] = ("Les Blancs jouent — mat en 2", "Juegan blancas — mate en 2"), ["Black to move — mate in 2"] = ("Les Noirs jouent — mat en 2", "Juegan negras — mate en 2"),

        // — messages du serveur (liaison) —
        ["Daily puzzle solved!"] = ("Défi du jour résolu !", "¡Reto del día resuelto!"),
        ["Finish your current game first."] = ("Terminez d'abord votre partie en cours.", "Termina primero tu partida actual."),
        ["Chat is turned off for this account. A parent can turn it on in the family settings on brivino.ca."] = ("Le chat est désactivé pour ce compte. Un parent peut l'activer dans les réglages familiaux sur playhub.example.",
                                                                                                                     "El chat está desactivado en esta cuenta. Un padre o una madre puede activarlo en los ajustes de familia en playhub.example."),
        ["Free accounts play 10 rated games a day — you've played them all today. Play a casual game, or become a Champion for unlimited rated games."] = ("Les comptes gratuits jouent 10 parties classées par jour — vous les avez toutes jouées aujourd'hui. Jouez une partie amicale, ou devenez Champion pour des parties classées illimitées.",
                                                                                                                                                            "Las cuentas gratuitas juegan 10 partidas clasificatorias al día — hoy ya las jugaste todas. Juega una amistosa o hazte Campeón para tener partidas ilimitadas."),
        ["Invite codes are part of Champion and Family. You can still challenge a friend who is online."] = ("Les codes d'invitation font partie de Champion et Famille. Vous pouvez quand même défier un ami en ligne.",
                                                                                                              "Los códigos de invitación forman parte de Campeón y Familia. Aún puedes retar a un amigo en línea."),
        ["One of you is already playing a game."] = ("L'un de vous joue déjà une partie.", "Uno de los dos ya está jugando una partida."),
        ["Subscriber rooms can be created by Champion and Family members."] = ("Les salons pour abonnés sont réservés aux membres Champion et Famille.",
                                                                                "Las salas para suscriptores las crean los miembros Campeón y Familia."),
        ["That's you!"] = ("C'est vous !", "¡Eres tú!"), ["This challenge has expired or was cancelled."] = ("Ce défi a expiré ou a été annulé.", "Este reto caducó o se canceló."),
        ["This challenge was just taken."] = ("Ce défi vient d'être accepté par quelqu'un d'autre.", "Alguien acaba de aceptar este reto."),
        ["This challenge was sent to someone else."] = ("Ce défi a été envoyé à quelqu'un d'autre.", "Este reto se envió a otra persona."),
        ["This room is for Champion and Family members."] = ("Ce salon est réservé aux membres Champion et Famille.", "Esta sala es para miembros Campeón y Familia."),
        ["You can't accept your own challenge — share the code with a friend."] = ("Vous ne pouvez pas accepter votre propre défi — partagez le code avec un ami.",
                                                                                    "No puedes aceptar tu propio reto — comparte el código con un amigo."),
        ["You're sending messages too quickly. Wait a few seconds."] = ("Vous envoyez des messages trop vite. Attendez quelques secondes.", "Envías mensajes demasiado rápido. Espera unos segundos."),
        ["You've sent many reports today. Our team will look at them."] = ("Vous avez envoyé beaucoup de signalements aujourd'hui. Notre équipe va les examiner.",
                                                                            "Hoy enviaste muchas denuncias. Nuestro equipo las revisará."),
        ["Your chat is paused for 10 minutes. Please be kind to other players."] = ("Votre chat est suspendu pendant 10 minutes. Soyez gentil avec les autres joueurs.",
                                                                                     "Tu chat está en pausa 10 minutos. Por favor, sé amable con los demás."),
        ["Your friends list is full (300)."] = ("Votre liste d'amis est pleine (300).", "Tu lista de amigos está llena (300)."),
        ["Room is full."] = ("Le salon est plein.", "La sala está llena."), ["Room not found."] = ("Salon introuvable.", "Sala no encontrada."),
        ["Join the room or game first."] = ("Rejoignez d'abord le salon ou la partie.", "Únete primero a la sala o a la partida."),
        ["Game not found."] = ("Partie introuvable.", "Partida no encontrada."), ["Room name is required."] = ("Le nom du salon est requis.", "El nombre de la sala es obligatorio."),
        ["Not signed in."] = ("Non connecté.", "Sin sesión."),

        // — checklist équité (popup du premier classé + panneau du lobby) —
        ["Before your first rated game"] = ("Avant votre première partie classée", "Antes de tu primera partida clasificatoria"),
        ["Fair play"] = ("Franc-jeu", "Juego limpio"),
        ["♙  Play your own moves. No chess engines, apps, websites, books or other people during a game."] = ("♙  Jouez vos propres coups. Aucun moteur d'échecs, application, site Web, livre ni aide d'une autre personne pendant une partie.",
                                                                                                                 "♙  Juega tus propias jugadas. Nada de motores de ajedrez, aplicaciones, sitios web, libros ni otras personas durante una partida."),
        ["♙  Hints, live evaluation and the post-game review are for practice and finished games only."] = ("♙  Les indices, l'évaluation en direct et l'analyse d'après-partie servent seulement à l'entraînement et aux parties terminées.",
                                                                                                          "♙  Las pistas, la evaluación en directo y el análisis posterior son solo para practicar y para partidas terminadas."),
        ["♙  Rated games are checked automatically: moves compared with an engine, time spent per move, and leaving the game window during your turn."] = ("♙  Les parties classées sont vérifiées automatiquement : coups comparés à un moteur, temps passé par coup et sorties de la fenêtre du jeu pendant votre tour.",
                                                                                                                                                           "♙  Las partidas clasificatorias se revisan automáticamente: jugadas comparadas con un motor, tiempo por jugada y salidas de la ventana del juego durante tu turno."),
        ["♙  Suspicious games go to our moderators. Cheating can cost you your rating, your account and your subscription without a refund."] = ("♙  Les parties suspectes sont transmises à nos modérateurs. Tricher peut vous coûter votre classement, votre compte et votre abonnement, sans remboursement.",
                                                                                                                                                 "♙  Las partidas sospechosas pasan a nuestros moderadores. Hacer trampa puede costarte tu puntuación, tu cuenta y tu suscripción sin reembolso."),
        ["♙  Leaving a game counts as a loss once the return timer runs out."] = ("♙  Quitter une partie compte comme une défaite quand le délai de retour est écoulé.",
                                                                                 "♙  Abandonar una partida cuenta como derrota cuando se agota el tiempo de regreso."),
        ["Not now"] = ("Pas maintenant", "Ahora no"), ["I agree — play fair"] = ("J'accepte — je joue franc-jeu", "Acepto — juego limpio"),

        // — succès et progression —
        ["Achievements · {0} / {1}"] = ("Succès · {0} / {1}", "Logros · {0} / {1}"),
        ["First win"] = ("Première victoire", "Primera victoria"), ["10 wins"] = ("10 victoires", "10 victorias"),
        ["50 games"] = ("50 parties", "50 partidas"), ["7-day streak"] = ("Série de 7 jours", "Racha de 7 días"),
        ["1600 rating"] = ("Classement 1600", "Puntuación 1600"), ["1800 rating"] = ("Classement 1800", "Puntuación 1800"),
        ["First Steps"] = ("Premiers pas", "Primeros pasos"), ["5 legends"] = ("5 légendes", "5 leyendas"),

        // — retour au menu (Échap et bouton en haut à gauche) —
        ["Back to the main menu (Esc)"] = ("Retour au menu principal (Échap)", "Volver al menú principal (Esc)"),
        ["Main menu"] = ("Menu principal", "Menú principal"), ["‹  Main menu"] = ("‹  Menu principal", "‹  Menú principal"),

        // — victoire et dialogue de départ —
        ["VICTORY"] = ("VICTOIRE", "VICTORIA"),
        ["Click to continue"] = ("Cliquez pour continuer", "Haz clic para continuar"),
        ["Leave this game? It counts as a loss."] = ("Quitter cette partie? Elle comptera comme une défaite.", "¿Salir de esta partida? Cuenta como derrota."),
        ["Leave this game? You will lose it."] = ("Quitter cette partie? Vous la perdrez.", "¿Salir de esta partida? La perderás."),
        ["Leave and lose"] = ("Quitter et perdre", "Salir y perder"),
        // erreurs renvoyées par le serveur
        ["This feature isn't available on the server yet — it's being updated. Please try again later."] = ("Cette fonction n'est pas encore offerte par le serveur — il est en cours de mise à jour. Réessayez plus tard.",
                                                                                                            "Esta función aún no está disponible en el servidor — se está actualizando. Inténtalo más tarde."),
        ["Something went wrong on the server. Please try again in a moment."] = ("Un problème est survenu sur le serveur. Réessayez dans un instant.",
                                                                                    "Algo salió mal en el servidor. Inténtalo de nuevo en un momento."),

        // — Quatre Royaumes : sélecteur —
        ["♛  Four Realms — 4-player chess  ✦ new"] = ("♛  Quatre Royaumes — échecs à 4  ✦ nouveau", "♛  Cuatro Reinos — ajedrez a 4  ✦ nuevo"),
        ["Four Realms — 4-player chess"] = ("Quatre Royaumes — échecs à 4 joueurs", "Cuatro Reinos — ajedrez a 4 jugadores"),
        ["Mode"] = ("Mode", "Modo"), ["Free-for-all"] = ("Chacun pour soi", "Todos contra todos"), ["2 v 2 Teams"] = ("Équipes 2 c. 2", "Equipos 2 c. 2"),
        ["Players"] = ("Joueurs", "Jugadores"), ["You vs 3 computers"] = ("Vous contre 3 ordinateurs", "Tú contra 3 ordenadores"),
        ["2 at this PC"] = ("2 sur ce PC", "2 en este PC"), ["4 at this PC"] = ("4 sur ce PC", "4 en este PC"), ["Computer"] = ("Ordinateur", "Ordenador"),
        ["Easy"] = ("Facile", "Fácil"), ["Hard"] = ("Difficile", "Difícil"), ["Collection"] = ("Collection", "Colección"), ["Start the game"] = ("Commencer la partie", "Empezar la partida"),
        ["✦ Realm Clash"] = ("✦ Choc des royaumes", "✦ Choque de reinos"),
        ["Realm Clash: each player's side of the board in their own collection — Molten Forge, Deep Ocean, Gold Leaf and Digital Rain."] =
            ("Choc des royaumes : le côté de chaque joueur dans sa propre collection — Forge en fusion, Océan profond, Feuille d'or et Pluie numérique.",
             "Choque de reinos: el lado de cada jugador en su propia colección — Forja fundida, Océano profundo, Pan de oro y Lluvia digital."),

        // — Quatre Royaumes : plateau et messages —
        ["Four Realms · free-for-all"] = ("Quatre Royaumes · chacun pour soi", "Cuatro Reinos · todos contra todos"),
        ["Four Realms · 2 v 2 teams"] = ("Quatre Royaumes · équipes 2 c. 2", "Cuatro Reinos · equipos 2 c. 2"),
        ["Red"] = ("Rouge", "Rojo"), ["Blue"] = ("Bleu", "Azul"), ["Yellow"] = ("Jaune", "Amarillo"), ["Green"] = ("Vert", "Verde"),
        ["Above"] = ("Au-dessus", "Desde arriba"), ["View"] = ("Vue", "Vista"), ["Rules"] = ("Règles", "Reglas"),
        ["Your move"] = ("À vous de jouer", "Tu turno"), ["{0} to move"] = ("{0} joue", "Juega {0}"),
        ["{0} is thinking…"] = ("{0} réfléchit…", "{0} está pensando…"),
        ["Game over"] = ("Partie terminée", "Partida terminada"),
        ["Your army"] = ("Votre armée", "Tu ejército"), ["Player at this PC"] = ("Joueur sur ce PC", "Jugador en este PC"),
        ["Out — turned to stone"] = ("Éliminé — changé en pierre", "Eliminado — convertido en piedra"), ["in check"] = ("en échec", "en jaque"),
        ["Resign? Your army turns to stone and you're out of this game."] =
            ("Abandonner? Votre armée se change en pierre et vous êtes éliminé de la partie.", "¿Abandonar? Tu ejército se convierte en piedra y quedas fuera de la partida."),
        ["Four Realms — rules"] = ("Quatre Royaumes — règles", "Cuatro Reinos — reglas"),
        ["Points: pawn 1 · knight 3 · bishop 3 · rook 5 · queen 9 · checkmate 20. Last realm standing ends the game — most points wins."] =
            ("Points : pion 1 · cavalier 3 · fou 3 · tour 5 · dame 9 · mat 20. La partie se termine quand il ne reste qu'un royaume — le plus de points gagne.",
             "Puntos: peón 1 · caballo 3 · alfil 3 · torre 5 · dama 9 · mate 20. La partida termina cuando queda un solo reino — gana quien tenga más puntos."),
        ["Partners sit opposite. Checkmate either opponent to win."] = ("Les partenaires sont face à face. Matez l'un des adversaires pour gagner.",
                                                                        "Los compañeros se sientan enfrente. Da mate a cualquier rival para ganar."),

        // — Menu principal v2.6 —
        ["✦  More ways to play"] = ("✦  Autres façons de jouer", "✦  Más formas de jugar"),
        ["More ways to play"] = ("Autres façons de jouer", "Más formas de jugar"),
        ["Fast modes"] = ("Modes rapides", "Modos rápidos"),
        ["Single player"] = ("Solo", "Un jugador"),
        ["Online events"] = ("Événements en ligne", "Eventos en línea"),
        ["Puzzle Rush"] = ("Course aux défis", "Carrera de retos"),
        ["Chess960"] = ("Échecs 960", "Ajedrez 960"),
        ["King of the Hill"] = ("Roi de la colline", "Rey de la colina"),
        ["Three-check"] = ("Trois échecs", "Tres jaques"),
        ["Story campaign"] = ("Campagne", "Campaña"),
        ["Legends Duel"] = ("Duel des légendes", "Duelo de leyendas"),
        ["⚔  Legends Duel"] = ("⚔  Duel des légendes", "⚔  Duelo de leyendas"),
        ["Realm Wars"] = ("Guerre des royaumes", "Guerra de reinos"),
        ["Weekly Arena"] = ("Arène hebdomadaire", "Arena semanal"),
        ["Four Realms online"] = ("Quatre Royaumes en ligne", "Cuatro Reinos en línea"),

        // — Advanced mode, online events, post-game, shared phrases —
        ["The Seventeen Realms"] = ("Les Dix-sept Royaumes", "Los Diecisiete Reinos"),
        ["Fight"] = ("Combattre", "Luchar"),
        ["The Realm Market"] = ("Le marché du royaume", "El mercado del reino"),
        ["Quests & shop"] = ("Quêtes et boutique", "Misiones y tienda"),
        ["Today's quests"] = ("Quêtes du jour", "Misiones de hoy"),
        ["This week"] = ("Cette semaine", "Esta semana"),
        ["Gloves"] = ("Gants", "Guantes"),
        ["Move trails"] = ("Traînées", "Estelas"),
        ["Victory celebrations"] = ("Célébrations de victoire", "Celebraciones de victoria"),
        ["Default"] = ("Par défaut", "Predeterminado"),
        ["Confetti (default)"] = ("Confettis (par défaut)", "Confeti (predeterminado)"),
        ["Claimed ✓"] = ("Réclamée ✓", "Reclamada ✓"),
        ["Not enough coins"] = ("Pas assez de pièces", "No hay suficientes monedas"),
        ["Play 3 games"] = ("Jouer 3 parties", "Jugar 3 partidas"),
        ["Win a game"] = ("Gagner une partie", "Ganar una partida"),
        ["Win a rated game online"] = ("Gagner une partie classée en ligne", "Ganar una partida clasificatoria en línea"),
        ["Win material with a knight fork"] = ("Gagner du matériel avec une fourchette de cavalier", "Ganar material con una horquilla de caballo"),
        ["Solve the daily puzzle"] = ("Résoudre le défi du jour", "Resolver el reto del día"),
        ["Score 10 in Puzzle Rush"] = ("Marquer 10 à la Course aux défis", "Lograr 10 en la Carrera de retos"),
        ["Castle in 2 games"] = ("Roquer dans 2 parties", "Enrocar en 2 partidas"),
        ["Play a Four Realms game"] = ("Jouer une partie Quatre Royaumes", "Jugar una partida de Cuatro Reinos"),
        ["Play Chess960, King of the Hill or Three-check"] = ("Jouer aux Échecs 960, au Roi de la colline ou aux Trois échecs", "Jugar Ajedrez 960, Rey de la colina o Tres jaques"),
        ["Play 3 Blitz games"] = ("Jouer 3 parties blitz", "Jugar 3 partidas blitz"),
        ["Give 5 checks"] = ("Donner 5 échecs", "Dar 5 jaques"),
        ["Promote a pawn"] = ("Promouvoir un pion", "Coronar un peón"),
        ["Win 10 games"] = ("Gagner 10 parties", "Ganar 10 partidas"),
        ["Finish 3 Four Realms games"] = ("Terminer 3 parties Quatre Royaumes", "Terminar 3 partidas de Cuatro Reinos"),
        ["Beat a Story campaign boss"] = ("Battre un boss de la campagne", "Vencer a un jefe de la campaña"),
        ["Win a Legends Duel"] = ("Gagner un Duel des légendes", "Ganar un Duelo de leyendas"),
        ["Reach a 5-win streak"] = ("Atteindre 5 victoires de suite", "Lograr 5 victorias seguidas"),
        ["Play 5 rated games online"] = ("Jouer 5 parties classées en ligne", "Jugar 5 partidas clasificatorias en línea"),
        ["Score 25 in Puzzle Rush"] = ("Marquer 25 à la Course aux défis", "Lograr 25 en la Carrera de retos"),
        ["👻 Ghost coach"] = ("👻 Coach fantôme", "👻 Entrenador fantasma"),
        ["Ghost coach"] = ("Coach fantôme", "Entrenador fantasma"),
        ["🔊 Hear the coach again"] = ("🔊 Réécouter le coach", "🔊 Escuchar de nuevo al entrenador"),
        ["VIEW"] = ("VUE", "VISTA"),
        ["Find a game"] = ("Trouver une partie", "Buscar partida"),
        ["Join a realm"] = ("Rejoindre un royaume", "Unirse a un reino"),
        ["Last week's podium"] = ("Podium de la semaine dernière", "Podio de la semana pasada"),
        ["Stop"] = ("Arrêter", "Parar"),
        ["Solved"] = ("Résolus", "Resueltos"),
        ["Send an emote"] = ("Envoyer une émoticône", "Enviar un emote"),
        // — v2.8.2 gameplay copy —
        ["Fischer random: the back-rank pieces start in one of 960 shuffled orders (bishops on opposite colours, the king between the rooks). Opening theory is useless — pure chess. Castling works as in Chess960: the king lands on g or c and the rook next to it, as in normal chess."] =
            ("Échecs aléatoires Fischer : les pièces de la dernière rangée partent dans l'un de 960 ordres mélangés (fous sur des couleurs opposées, roi entre les tours). La théorie des ouvertures ne sert à rien — des échecs purs. Le roque suit les règles du 960 : le roi arrive en g ou en c et la tour à côté de lui, comme aux échecs normaux.",
             "Ajedrez aleatorio Fischer: las piezas de la última fila empiezan en uno de 960 órdenes mezclados (alfiles en colores opuestos, rey entre las torres). La teoría de aperturas no sirve — ajedrez puro. El enroque sigue las reglas del 960: el rey llega a g o c y la torre a su lado, como en el ajedrez normal."),
        ["Normal chess, plus: walk your king onto one of the four centre squares (d4, e4, d5, e5) and you win on the spot."] =
            ("Échecs normaux, avec un plus : amenez votre roi sur l'une des quatre cases du centre (d4, e4, d5, e5) et vous gagnez sur-le-champ.",
             "Ajedrez normal, y además: lleva tu rey a una de las cuatro casillas centrales (d4, e4, d5, e5) y ganas al instante."),
        ["Normal chess, plus: give check three times and you win. Every check counts, so keep your king safe!"] =
            ("Échecs normaux, avec un plus : donnez échec trois fois et vous gagnez. Chaque échec compte, alors protégez votre roi!",
             "Ajedrez normal, y además: da jaque tres veces y ganas. ¡Cada jaque cuenta, así que protege a tu rey!"),
        // — v2.8.2 campaign flavour (seventeen realms) —
        ["Sir Aurum"] = ("Sire Aurum", "Sir Aurum"),
        ["The Gilded Gate"] = ("La Porte dorée", "La Puerta dorada"),
        ["The gatekeeper of the realms is proud but rusty. He even left his queen at home."] =
            ("Le gardien des royaumes est fier mais rouillé. Il a même laissé sa dame à la maison.",
             "El guardián de los reinos es orgulloso pero está oxidado. Hasta dejó a su dama en casa."),
        ["The boss starts without a queen."] = ("Le boss commence sans dame.", "El jefe empieza sin dama."),
        ["The Alley Cat"] = ("Le Chat de ruelle", "El Gato del callejón"),
        ["Midnight Alley"] = ("Ruelle de minuit", "Callejón de medianoche"),
        ["In the rain-soaked alley, the Cat bets a rook you can't beat him."] =
            ("Dans la ruelle détrempée, le Chat parie une tour que vous ne le battrez pas.",
             "En el callejón empapado, el Gato apuesta una torre a que no le ganas."),
        ["The boss starts without a rook."] = ("Le boss commence sans une tour.", "El jefe empieza sin una torre."),
        ["Lady Verdant"] = ("Dame Verdoyante", "Lady Verdante"),
        ["The Emerald Garden"] = ("Le Jardin d'émeraude", "El Jardín esmeralda"),
        ["She tends her garden with patience — and a missing knight."] =
            ("Elle soigne son jardin avec patience — et un cavalier en moins.",
             "Cuida su jardín con paciencia — y con un caballo de menos."),
        ["The boss starts without a knight."] = ("Le boss commence sans un cavalier.", "El jefe empieza sin un caballo."),
        ["The Silver Twins"] = ("Les Jumeaux d'argent", "Los Gemelos de plata"),
        ["Mirror Hall"] = ("La Galerie des glaces", "La Sala de los espejos"),
        ["They mirror every move… until they don't."] = ("Ils imitent chaque coup… jusqu'au moment où ils ne le font plus.",
                                                         "Imitan cada jugada… hasta que dejan de hacerlo."),
        ["Fair game — no handicap."] = ("Partie égale — aucun handicap.", "Partida igualada — sin desventaja."),
        ["Countess Rosalind"] = ("Comtesse Rosalinde", "Condesa Rosalinda"),
        ["The Rose Court"] = ("La Cour des roses", "La Corte de las rosas"),
        ["The Countess plays fast and expects you to keep up."] = ("La Comtesse joue vite et s'attend à ce que vous suiviez.",
                                                                   "La Condesa juega rápido y espera que le sigas el ritmo."),
        ["Blitz: 3 minutes + 2 seconds."] = ("Blitz : 3 minutes + 2 secondes.", "Blitz: 3 minutos + 2 segundos."),
        ["Admiral Cobalt"] = ("Amiral Cobalt", "Almirante Cobalto"),
        ["The Sapphire Fleet"] = ("La Flotte de saphir", "La Flota de zafiro"),
        ["The Admiral commands the black fleet. You sail second."] =
            ("L'Amiral commande la flotte noire. Vous naviguez en second.", "El Almirante dirige la flota negra. Tú navegas segundo."),
        ["You play Black."] = ("Vous jouez les Noirs.", "Juegas con negras."),
        ["Professor Lumen"] = ("Professeur Lumen", "Profesor Lumen"),
        ["The Professor tore up the opening books. Every back rank is shuffled."] =
            ("Le Professeur a déchiré les livres d'ouvertures. Chaque dernière rangée est mélangée.",
             "El Profesor rompió los libros de aperturas. Cada última fila está mezclada."),
        ["Chess960 — shuffled back rank."] = ("Échecs 960 — dernière rangée mélangée.", "Ajedrez 960 — última fila mezclada."),
        ["The Star-Eater"] = ("Le Dévoreur d'étoiles", "El Devorador de estrellas"),
        ["Out here, whoever reaches the core first rules the void."] = ("Ici, celui qui atteint le cœur le premier règne sur le vide.",
                                                                       "Aquí, quien llega primero al núcleo gobierna el vacío."),
        ["King of the Hill — reach the centre to win."] = ("Roi de la colline — atteignez le centre pour gagner.",
                                                           "Rey de la colina — llega al centro para ganar."),
        ["DJ Gridrunner"] = ("DJ Gridrunner", "DJ Gridrunner"),
        ["Three hits and you're out — the Gridrunner's favourite beat."] =
            ("Trois coups et c'est fini — le rythme préféré du Gridrunner.", "Tres golpes y fuera — el ritmo favorito del Gridrunner."),
        ["Three-check."] = ("Trois échecs.", "Tres jaques."),
        ["The Leviathan"] = ("Le Léviathan", "El Leviatán"),
        ["The Leviathan is patient. It starts a pawn down — and doesn't care."] =
            ("Le Léviathan est patient. Il commence avec un pion de moins — et s'en moque.",
             "El Leviatán es paciente. Empieza con un peón de menos — y no le importa."),
        ["The boss is a pawn down, but stronger."] = ("Le boss a un pion de moins, mais il est plus fort.",
                                                      "El jefe tiene un peón de menos, pero es más fuerte."),
        ["Ignis the Smith"] = ("Ignis le Forgeron", "Ignis el Herrero"),
        ["Ignis hammers fast. Bullet chess at the anvil."] = ("Ignis frappe vite. Du bullet sur l'enclume.",
                                                              "Ignis golpea rápido. Ajedrez bala sobre el yunque."),
        ["Bullet: 1 minute + 1 second."] = ("Bullet : 1 minute + 1 seconde.", "Bala: 1 minuto + 1 segundo."),
        ["The Frost Queen"] = ("La Reine du givre", "La Reina de la escarcha"),
        ["Aurora Tundra"] = ("Toundra boréale", "Tundra boreal"),
        ["Cold, precise, merciless. You play Black on her ice."] =
            ("Froide, précise, impitoyable. Vous jouez les Noirs sur sa glace.",
             "Fría, precisa, implacable. Juegas con negras sobre su hielo."),
        ["Agent Zero"] = ("Agent Zéro", "Agente Cero"),
        ["The program runs at full speed."] = ("Le programme tourne à pleine vitesse.", "El programa funciona a toda velocidad."),
        ["Rapid: 10 + 5, a stronger engine."] = ("Rapide : 10 + 5, un moteur plus fort.", "Rápida: 10 + 5, un motor más fuerte."),
        ["Pharaoh Khaset"] = ("Pharaon Khaset", "Faraón Khaset"),
        ["The Imperial Tomb"] = ("Le Tombeau impérial", "La Tumba imperial"),
        ["The Pharaoh's king wants the throne at the centre of the tomb."] = ("Le roi du Pharaon veut le trône au centre du tombeau.",
                                                                              "El rey del Faraón quiere el trono en el centro de la tumba."),
        ["King of the Hill."] = ("Roi de la colline.", "Rey de la colina."),
        ["Madame Faïence"] = ("Madame Faïence", "Madame Faïence"),
        ["Porcelain Baroque"] = ("Porcelaine baroque", "Porcelana barroca"),
        ["Delicate pieces, deadly checks."] = ("Pièces délicates, échecs mortels.", "Piezas delicadas, jaques mortales."),
        ["Maestro Leonardo"] = ("Maestro Leonardo", "Maestro Leonardo"),
        ["Renaissance Court"] = ("Cour de la Renaissance", "Corte renacentista"),
        ["The Maestro paints with the pieces. Classical time — think deeply."] =
            ("Le Maestro peint avec les pièces. Cadence classique — réfléchissez bien.",
             "El Maestro pinta con las piezas. Ritmo clásico — piensa a fondo."),
        ["Classical: 30 minutes."] = ("Classique : 30 minutes.", "Clásica: 30 minutos."),
        ["The Iron King"] = ("Le Roi de fer", "El Rey de hierro"),
        ["The Last Fortress"] = ("La Dernière Forteresse", "La Última Fortaleza"),
        ["The final wall. The Iron King has never lost."] = ("Le dernier rempart. Le Roi de fer n'a jamais perdu.",
                                                            "La última muralla. El Rey de hierro nunca ha perdido."),
        ["The strongest engine. Good luck."] = ("Le moteur le plus fort. Bonne chance.", "El motor más fuerte. Buena suerte."),
        ["Solve as many checkmate puzzles as you can in 3 minutes. Three mistakes and it's over."] =
            ("Résolvez le plus de problèmes de mat possible en 3 minutes. Trois erreurs et c'est fini.",
             "Resuelve tantos problemas de mate como puedas en 3 minutos. Tres errores y se acabó."),
        ["Take the losing side of a famous game at its turning point — and beat the legend (Stockfish playing as Morphy, Kasparov…). Open a game in the Hall of Legends and press Legends Duel."] =
            ("Prenez le camp perdant d'une partie célèbre au moment décisif — et battez la légende (Stockfish jouant Morphy, Kasparov…). Ouvrez une partie dans le Hall des légendes et appuyez sur Duel des légendes.",
             "Toma el bando perdedor de una partida famosa en su momento decisivo — y vence a la leyenda (Stockfish jugando como Morphy, Kasparov…). Abre una partida en la Sala de leyendas y pulsa Duelo de leyendas."),
        ["Join a realm. Every rated win conquers territory for it on the world map; each month one realm is crowned."] =
            ("Rejoignez un royaume. Chaque victoire classée lui conquiert du territoire sur la carte du monde; chaque mois, un royaume est couronné.",
             "Únete a un reino. Cada victoria clasificatoria le conquista territorio en el mapa del mundo; cada mes se corona un reino."),
        ["Every rated win this week scores arena points (streaks score double). The top three stand on the podium on Monday."] =
            ("Chaque victoire classée cette semaine rapporte des points d'arène (les séries comptent double). Les trois premiers montent sur le podium le lundi.",
             "Cada victoria clasificatoria de esta semana suma puntos de arena (las rachas cuentan doble). Los tres primeros suben al podio el lunes."),
        ["4-player chess against people around the world: free-for-all or 2 v 2 teams."] =
            ("Échecs à 4 contre des joueurs du monde entier : chacun pour soi ou équipes 2 c. 2.",
             "Ajedrez a 4 contra gente de todo el mundo: todos contra todos o equipos 2 c. 2."),
        ["Seventeen realms, seventeen bosses, each with a twist. Beat one to open the next. ({0}/17)"] =
            ("Dix-sept royaumes, dix-sept boss, chacun avec sa particularité. Battez-en un pour ouvrir le suivant. ({0}/17)",
             "Diecisiete reinos, diecisiete jefes, cada uno con su giro. Vence a uno para abrir el siguiente. ({0}/17)"),
        ["Beat each realm's boss to open the next. {0} of 17 realms conquered."] =
            ("Battez le boss de chaque royaume pour ouvrir le suivant. {0} royaumes conquis sur 17.",
             "Vence al jefe de cada reino para abrir el siguiente. {0} de 17 reinos conquistados."),
        ["Chapter {0}: {1}"] = ("Chapitre {0} : {1}", "Capítulo {0}: {1}"),
        ["⚡ Puzzle Rush"] = ("⚡ Course aux défis", "⚡ Carrera de retos"),
        ["Best: {0}"] = ("Record : {0}", "Récord: {0}"),
        ["mate in {0}"] = ("mat en {0}", "mate en {0}"),
        ["Claim {0} ◈"] = ("Réclamer {0} ◈", "Reclamar {0} ◈"),
        ["Win streak: {0} (best {1}). 3 wins in a row set your pieces on fire; 5 bring lightning."] =
            ("Série de victoires : {0} (record {1}). 3 victoires de suite enflamment vos pièces; 5 font jaillir la foudre.",
             "Racha de victorias: {0} (récord {1}). 3 victorias seguidas incendian tus piezas; 5 traen relámpagos."),
        ["{0} costs {1} coins. Play games and finish quests to earn more."] =
            ("{0} coûte {1} pièces. Jouez des parties et terminez des quêtes pour en gagner.",
             "{0} cuesta {1} monedas. Juega partidas y completa misiones para ganar más."),
        ["Sign in and connect to play online."] = ("Connectez-vous pour jouer en ligne.", "Inicia sesión para jugar en línea."),
        ["Players are matched from around the world. If not enough people are waiting, computer players fill the empty seats after 25 seconds."] =
            ("Les joueurs viennent du monde entier. S'il n'y a pas assez de joueurs en attente, des ordinateurs prennent les places libres après 25 secondes.",
             "Los jugadores vienen de todo el mundo. Si no hay suficientes esperando, ordenadores ocupan los asientos libres después de 25 segundos."),
        ["Searching… {0} waiting · computers join in {1} s"] = ("Recherche… {0} en attente · les ordinateurs arrivent dans {1} s",
                                                                "Buscando… {0} esperando · los ordenadores entran en {1} s"),
        ["Sign in and connect to see Realm Wars."] = ("Connectez-vous pour voir la Guerre des royaumes.", "Inicia sesión para ver la Guerra de reinos."),
        ["Season {0} · ends in {1} days"] = ("Saison {0} · se termine dans {1} jours", "Temporada {0} · termina en {1} días"),
        ["Join a realm. Every rated win conquers 3 territory for it, a draw 1. When the month ends, the realm with the most territory is crowned."] =
            ("Rejoignez un royaume. Chaque victoire classée lui conquiert 3 territoires, une nulle 1. À la fin du mois, le royaume qui a le plus de territoire est couronné.",
             "Únete a un reino. Cada victoria clasificatoria le conquista 3 territorios, unas tablas 1. Al final del mes se corona el reino con más territorio."),
        ["You fight for {0} — {1} territory conquered by you this season."] =
            ("Vous combattez pour {0} — {1} territoires conquis par vous cette saison.", "Luchas por {0} — {1} territorios conquistados por ti esta temporada."),
        ["You haven't joined a realm yet."] = ("Vous n'avez pas encore rejoint de royaume.", "Aún no te has unido a ningún reino."),
        ["{0} members"] = ("{0} membres", "{0} miembros"),
        ["Crowned:"] = ("Couronnés :", "Coronados:"),
        ["leads"] = ("en tête", "lidera"),
        ["Sign in and connect to see the Weekly Arena."] = ("Connectez-vous pour voir l'Arène hebdomadaire.", "Inicia sesión para ver la Arena semanal."),
        ["Week {0} · ends in {1} d {2} h"] = ("Semaine {0} · se termine dans {1} j {2} h", "Semana {0} · termina en {1} d {2} h"),
        ["Rated games score arena points: a win 2, a draw 1 — and a win while you're on a streak of 2 or more scores double."] =
            ("Les parties classées rapportent des points d'arène : victoire 2, nulle 1 — et une victoire pendant une série de 2 ou plus compte double.",
             "Las partidas clasificatorias suman puntos de arena: victoria 2, tablas 1 — y una victoria con una racha de 2 o más cuenta doble."),
        ["Nobody has scored yet this week — play a rated game to lead the arena!"] =
            ("Personne n'a encore marqué cette semaine — jouez une partie classée pour mener l'arène!",
             "Nadie ha puntuado esta semana — ¡juega una partida clasificatoria para liderar la arena!"),
        ["You: #{0} · {1} pts"] = ("Vous : n° {0} · {1} pts", "Tú: n.º {0} · {1} pts"),
        ["{0} pts"] = ("{0} pts", "{0} pts"),
        ["Gold gloves"] = ("Gants dorés", "Guantes dorados"),
        ["Gilded gloves for a champion's hand."] = ("Des gants dorés pour une main de champion.", "Guantes dorados para una mano de campeón."),
        ["Obsidian gloves"] = ("Gants d'obsidienne", "Guantes de obsidiana"),
        ["Black velvet with a silver sheen."] = ("Velours noir aux reflets argentés.", "Terciopelo negro con brillo plateado."),
        ["Ruby gloves"] = ("Gants rubis", "Guantes de rubí"),
        ["Deep red, slightly glowing."] = ("Rouge profond, légèrement lumineux.", "Rojo intenso, ligeramente luminoso."),
        ["Emerald gloves"] = ("Gants émeraude", "Guantes esmeralda"),
        ["The colour of the Emerald Garden."] = ("La couleur du Jardin d'émeraude.", "El color del Jardín esmeralda."),
        ["Neon gloves"] = ("Gants néon", "Guantes de neón"),
        ["They glow in the dark."] = ("Ils brillent dans le noir.", "Brillan en la oscuridad."),
        ["Spark trail"] = ("Traînée d'étincelles", "Estela de chispas"),
        ["Golden sparks follow every move you make."] = ("Des étincelles dorées suivent chacun de vos coups.",
                                                        "Chispas doradas siguen cada jugada que haces."),
        ["Ember trail"] = ("Traînée de braises", "Estela de brasas"),
        ["Glowing embers from the Molten Forge."] = ("Des braises ardentes de la Forge en fusion.", "Brasas ardientes de la Forja fundida."),
        ["Frost trail"] = ("Traînée de givre", "Estela de escarcha"),
        ["Ice crystals from Aurora Tundra."] = ("Des cristaux de glace de la Toundra boréale.", "Cristales de hielo de la Tundra boreal."),
        ["Stardust trail"] = ("Traînée de poussière d'étoiles", "Estela de polvo de estrellas"),
        ["A ribbon of stars from Nebula Drift."] = ("Un ruban d'étoiles de la Dérive nébuleuse.", "Una cinta de estrellas de la Deriva nebular."),
        ["Fireworks"] = ("Feux d'artifice", "Fuegos artificiales"),
        ["Your victory screen bursts with fireworks."] = ("Votre écran de victoire éclate en feux d'artifice.", "Tu pantalla de victoria estalla en fuegos artificiales."),
        ["Golden rain"] = ("Pluie d'or", "Lluvia de oro"),
        ["A shower of gold coins and crowns."] = ("Une pluie de pièces d'or et de couronnes.", "Una lluvia de monedas de oro y coronas."),
        ["Thunder"] = ("Tonnerre", "Trueno"),
        ["Lightning strikes when you win."] = ("La foudre frappe quand vous gagnez.", "Caen rayos cuando ganas."),
        ["Quest complete: {0} — claim {1} coins"] = ("Quête terminée : {0} — réclamez {1} pièces", "Misión completada: {0} — reclama {1} monedas"),
        ["{0} wins in a row!"] = ("{0} victoires de suite!", "¡{0} victorias seguidas!"),
        ["Your pieces crackle with lightning."] = ("Vos pièces crépitent d'éclairs.", "Tus piezas crepitan con relámpagos."),
        ["Your pieces are on fire."] = ("Vos pièces sont en feu.", "Tus piezas están en llamas."),
        ["+{0} coins"] = ("+{0} pièces", "+{0} monedas"),
        ["{0} played with {1} percent accuracy."] = ("{0} a joué avec {1} pour cent de précision.", "{0} jugó con un {1} por ciento de precisión."),
        ["You played with {0} percent accuracy."] = ("Vous avez joué avec {0} pour cent de précision.", "Jugaste con un {0} por ciento de precisión."),
        ["The turning point was move {0}, {1}."] = ("Le moment décisif a été le coup {0}, {1}.", "El momento decisivo fue la jugada {0}, {1}."),
        ["{0} was stronger."] = ("{0} était plus fort.", "{0} era más fuerte."),
        ["Your best moment was move {0}, {1}."] = ("Votre meilleur moment a été le coup {0}, {1}.", "Tu mejor momento fue la jugada {0}, {1}."),
        ["{0}'s best moment was move {1}, {2}."] = ("Le meilleur moment de {0} a été le coup {1}, {2}.", "El mejor momento de {0} fue la jugada {1}, {2}."),
        ["No blunders at all — well played."] = ("Aucune gaffe — bien joué.", "Ningún error grave — bien jugado."),
        ["Only one blunder. Check every capture your opponent can make before you move."] =
            ("Une seule gaffe. Vérifiez chaque prise possible de votre adversaire avant de jouer.",
             "Solo un error grave. Revisa cada captura que puede hacer tu rival antes de mover."),
        ["{0} blunders. Slow down on the critical moves."] = ("{0} gaffes. Prenez votre temps sur les coups critiques.",
                                                            "{0} errores graves. Ve más despacio en las jugadas críticas."),
        ["knight"] = ("cavalier", "caballo"),
        ["bishop"] = ("fou", "alfil"),
        ["rook"] = ("tour", "torre"),
        ["queen"] = ("dame", "dama"),
        ["king"] = ("roi", "rey"),
        ["long castling"] = ("grand roque", "enroque largo"),
        ["castling"] = ("petit roque", "enroque corto"),
        ["takes"] = ("prend", "captura"),
        ["promotes to"] = ("promu en", "corona en"),
        ["checkmate"] = ("échec et mat", "jaque mate"),
        ["check"] = ("échec", "jaque"),
        // — noms des couleurs, règles et événements du bout de table —
        ["Red/Yellow"] = ("Rouge/Jaune", "Rojo/Amarillo"),
        ["Blue/Green"] = ("Bleu/Vert", "Azul/Verde"),
        ["Red, Blue, Yellow and Green play in turn, clockwise from Red.\n\nFree-for-all: everyone for themselves. Captures score points (pawn 1, knight 3, bishop 3, rook 5, queen 9, a promoted queen 1) and a checkmate scores 20. A player who is checkmated, stalemated or resigns is out: their army turns to stone and stays as walls (worth 0). The game ends when one player is left, or when only two are left and the leader is more than 20 points ahead. Most points wins.\n\nTeams: Red + Yellow against Blue + Green. Partners can't capture each other. The first checkmate wins it for the team.\n\nPawns become queens on the 8th rank, the centre line. Castling both ways; no en passant."] =
         ("Rouge, Bleu, Jaune et Vert jouent à tour de rôle, dans le sens horaire à partir de Rouge.\n\nChacun pour soi : les prises rapportent des points (pion 1, cavalier 3, fou 3, tour 5, dame 9, dame promue 1) et un mat rapporte 20. Un joueur maté, pat ou qui abandonne est éliminé : son armée se change en pierre et reste comme des murs (valeur 0). La partie se termine quand il ne reste qu'un joueur, ou quand il en reste deux et que le meneur a plus de 20 points d'avance. Le plus de points gagne.\n\nÉquipes : Rouge + Jaune contre Bleu + Vert. Les partenaires ne peuvent pas se prendre. Le premier mat donne la victoire à l'équipe.\n\nLes pions deviennent des dames sur la 8e rangée, la ligne du centre. Roque des deux côtés; pas de prise en passant.",
         "Rojo, Azul, Amarillo y Verde juegan por turnos, en el sentido de las agujas del reloj desde Rojo.\n\nTodos contra todos: las capturas suman puntos (peón 1, caballo 3, alfil 3, torre 5, dama 9, dama coronada 1) y un mate suma 20. Quien recibe mate, queda ahogado o abandona queda fuera: su ejército se convierte en piedra y queda como muros (valor 0). La partida termina cuando queda un solo jugador, o cuando quedan dos y el líder tiene más de 20 puntos de ventaja. Gana quien tenga más puntos.\n\nEquipos: Rojo + Amarillo contra Azul + Verde. Los compañeros no pueden capturarse. El primer mate da la victoria al equipo.\n\nLos peones se convierten en damas en la fila 8, la línea central. Enroque a ambos lados; sin captura al paso."),
        ["{0} is checkmated by {1}"] = ("{0} est maté par {1}", "{0} recibe mate de {1}"),
        ["{0} is checkmated"] = ("{0} est maté", "{0} recibe mate"),
        ["{0} captures {1}'s king"] = ("{0} prend le roi de {1}", "{0} captura el rey de {1}"),
        ["{0}'s king falls"] = ("Le roi de {0} tombe", "Cae el rey de {0}"),
        ["{0} is stalemated (+20)"] = ("{0} est pat (+20)", "{0} queda ahogado (+20)"),
        ["{0} resigns"] = ("{0} abandonne", "{0} abandona"),
        ["{0} wins with {1} points"] = ("{0} gagne avec {1} points", "{0} gana con {1} puntos"),
        ["{0} can't catch up"] = ("{0} ne peut plus rattraper son retard", "{0} ya no puede alcanzar al líder"),
        ["Red & Yellow win"] = ("Rouge et Jaune gagnent", "Ganan Rojo y Amarillo"),
        ["Blue & Green win"] = ("Bleu et Vert gagnent", "Ganan Azul y Verde"),
        ["50 moves each without a capture or pawn move"] = ("50 coups chacun sans prise ni coup de pion",
                                                              "50 jugadas cada uno sin captura ni movimiento de peón"),
        ["Realm Clash"] = ("Choc des royaumes", "Choque de reinos"),
        ["You"] = ("Vous", "Tú"), ["You play {0}"] = ("Vous jouez {0}", "Juegas con {0}"),
        ["Stockfish isn't installed in this copy of the game."] = ("Stockfish n'est pas installé dans cette copie du jeu.",
                                                                    "Stockfish no está instalado en esta copia del juego."),
        ["👻 Reviewing…"] = ("👻 Analyse…", "👻 Analizando…"),
        ["👻 Ghost coach: on"] = ("👻 Coach fantôme : activé", "👻 Entrenador fantasma: activado"),
        ["Ghost coach found {0} mistakes. Step through the game: the ghost shows the better move."] =
            ("Le coach fantôme a trouvé {0} erreurs. Avancez dans la partie : le fantôme montre le meilleur coup.",
             "El entrenador fantasma encontró {0} errores. Avanza por la partida: el fantasma muestra la mejor jugada."),
        ["{0} {1} — better was {2}"] = ("{0} {1} — mieux valait {2}", "{0} {1} — era mejor {2}"),
        ["Stockfish reviews the game; at every mistake a ghost piece shows the better move."] =
            ("Stockfish analyse la partie; à chaque erreur, une pièce fantôme montre le meilleur coup.",
             "Stockfish analiza la partida; en cada error, una pieza fantasma muestra la mejor jugada."),
        ["You solved {0} puzzles."] = ("Vous avez résolu {0} défis.", "Resolviste {0} retos."),
        ["A new personal best!"] = ("Un nouveau record personnel!", "¡Un nuevo récord personal!"),
        ["This game ended in a draw — pick a game that a legend won."] =
            ("Cette partie s'est terminée par une nulle — choisissez une partie gagnée par une légende.",
             "Esta partida terminó en tablas — elige una partida que ganó una leyenda."),
        ["{0}, move {1}: can you beat {2} from here?"] = ("{0}, coup {1} : pouvez-vous battre {2} à partir d'ici?",
                                                          "{0}, jugada {1}: ¿puedes vencer a {2} desde aquí?"),
        ["— the king reached the hill"] = ("— le roi a atteint la colline", "— el rey llegó a la colina"),
        ["with a third check"] = ("par un troisième échec", "con un tercer jaque"),
        // — v2.8.1 —
        ["Victory applause"] = ("Applaudissements de victoire", "Aplausos de victoria"),
        ["\"Applause in a large hall or church\" from OpenGameArt.org"] = ("« Applause in a large hall or church », OpenGameArt.org",
                                                                          "«Applause in a large hall or church», OpenGameArt.org"),
        ["Defeat music"] = ("Musique de défaite", "Música de derrota"),
        ["\"Sad game over\" by Emma_MA, OpenGameArt.org"] = ("« Sad game over » par Emma_MA, OpenGameArt.org", "«Sad game over» de Emma_MA, OpenGameArt.org"),
        ["public domain"] = ("domaine public", "dominio público"),
        ["board, game and interface sounds"] = ("sons du plateau, du jeu et de l'interface", "sonidos del tablero, del juego y de la interfaz"),
        // — photos d'ambiance —
        ["Add a photo"] = ("Ajouter une photo", "Añadir una foto"),
        // — juke-box —
        ["Jukebox"] = ("Juke-box", "Rocola"),
        ["Repeat"] = ("Répéter", "Repetir"), ["Repeat this song"] = ("Répéter cette chanson", "Repetir esta canción"),
        // — v2.9 : let the child build the room —
        ["Build your room"] = ("Créez votre salle", "Crea tu sala"),
        ["Room"] = ("Salle", "Sala"), ["Board"] = ("Échiquier", "Tablero"), ["Pieces"] = ("Pièces", "Piezas"),
        ["The {0} room"] = ("La salle {0}", "La sala {0}"),
        ["The {0} pieces"] = ("Les pièces {0}", "Las piezas {0}"),
        ["No music"] = ("Aucune musique", "Sin música"),
        ["Previous song"] = ("Chanson précédente", "Canción anterior"), ["Play / pause"] = ("Lecture / pause", "Reproducir / pausa"),
        ["Next song"] = ("Chanson suivante", "Canción siguiente"), ["Mute / unmute the music"] = ("Couper / remettre la musique", "Silenciar / activar la música"),
        ["All songs"] = ("Toutes les chansons", "Todas las canciones"),
        ["▣  Build your room — room, board & pieces  ✦ new"] = ("▣  Créez votre salle — salle, échiquier et pièces  ✦ nouveau", "▣  Crea tu sala — sala, tablero y piezas  ✦ nuevo"),
        ["At the table"] = ("À la table", "En la mesa"),
        ["Whole room"] = ("Toute la salle", "Toda la sala"), ["Surprise me"] = ("Surprenez-moi", "Sorpréndeme"),
        ["Save room"] = ("Enregistrer la salle", "Guardar la sala"), ["My rooms"] = ("Mes salles", "Mis salas"),
        ["Rooms you save appear here."] = ("Les salles que vous enregistrez apparaissent ici.", "Las salas que guardes aparecen aquí."),
        ["Use the room's own board and pieces"] = ("Utiliser l'échiquier et les pièces de la salle", "Usar el tablero y las piezas de la sala"),
        ["Room's own board and pieces"] = ("Échiquier et pièces de la salle", "Tablero y piezas de la sala"),
        ["Made for this room"] = ("Fait pour cette salle", "Hecho para esta sala"), ["New"] = ("Nouveau", "Nuevo"),
        ["Saved “{0}”"] = ("« {0} » enregistrée", "«{0}» guardada"),
        ["Delete {0}"] = ("Supprimer {0}", "Eliminar {0}"),
        ["Board's own pieces"] = ("Pièces de l'échiquier", "Piezas del tablero"),
        ["The lightless trench"] = ("La fosse sans lumière", "La fosa sin luz"),
        ["The crater floor"] = ("Le fond du cratère", "El fondo del cráter"),
        ["The desert in a night storm"] = ("Le désert sous l'orage nocturne", "El desierto en una tormenta nocturna"),
        ["A dead broadcast station"] = ("Une station de diffusion morte", "Una estación de emisión muerta"),
        ["The clearing at midnight"] = ("La clairière à minuit", "El claro a medianoche"),
        ["Inside a living cell"] = ("Dans une cellule vivante", "Dentro de una célula viva"),
        ["The broken sky"] = ("Le ciel brisé", "El cielo roto"),
        ["The magnet chamber"] = ("La chambre magnétique", "La cámara magnética"),
        ["The observatory"] = ("L'observatoire", "El observatorio"), ["The catacomb of souls"] = ("La catacombe des âmes", "La catacumba de las almas"),
        ["The lantern garden at dusk"] = ("Le jardin des lanternes au crépuscule", "El jardín de linternas al anochecer"),
        ["The churchyard under the moon"] = ("Le cimetière sous la lune", "El cementerio bajo la luna"),
        ["The silent concert hall"] = ("La salle de concert silencieuse", "La sala de conciertos silenciosa"),
        ["A frozen lake in a blizzard"] = ("Un lac gelé dans le blizzard", "Un lago helado en la ventisca"),
        ["The edge of a black hole"] = ("Au bord d'un trou noir", "Al borde de un agujero negro"),
        ["Islands above the clouds"] = ("Des îles au-dessus des nuages", "Islas sobre las nubes"), ["A star nursery"] = ("Une pouponnière d'étoiles", "Una cuna de estrellas"),
        ["The coral lagoon"] = ("Le lagon de corail", "La laguna de coral"), ["The lost temple of gold"] = ("Le temple d'or perdu", "El templo de oro perdido"),
        ["The city at midnight"] = ("La ville à minuit", "La ciudad a medianoche"), ["Inside the thunderhead"] = ("Au cœur de l'orage", "Dentro de la tormenta"),
        ["The fourth dimension"] = ("La quatrième dimension", "La cuarta dimensión"), ["The launch deck in orbit"] = ("Le pont de lancement en orbite", "La plataforma de lanzamiento en órbita"),
        ["Change photo"] = ("Changer la photo", "Cambiar la foto"),
    };

    /// <summary> fr, es or en, from the OS language. </summary>
    public static string FromSystem()
    {
        // Asks Godot for the operating system's language code only, without the region part, so a
        // French system gives "fr" whatever its country. Nothing here changes the active locale:
        // the result is only returned, and a caller hands it to Apply to take effect.
        var os = Godot.OS.GetLocaleLanguage();
        // Keeps only the two languages the table covers and maps every other code to "en". For
        // example, "es" comes back as "es", while "de" or "pt" comes back as "en". The result is
        // always one of the three codes in All, so it can go straight to Apply or be matched
        // against the language buttons.
        return os == "fr" || os == "es" ? os : "en";
    }

    /// <summary> fr, es or en — the active locale, read straight from the TranslationServer. </summary>
    public static string Current => Godot.TranslationServer.GetLocale()[..2];

    /// <summary> Culture with the right dates/money for money and dates. </summary>
    public static CultureInfo Culture => Current switch
    {
        "fr" => CultureInfo.GetCultureInfo("fr-CA"),
        "es" => CultureInfo.GetCultureInfo("es-ES"),
        _ => CultureInfo.GetCultureInfo("en-CA"),
    };

    /// <summary> Sets the language chosen in settings. </summary>
    public static void Apply(string? code)
    {
        // compiled-in Translation objects (fr, es) — registered once
        if (!_loaded)
        {
            // The flag is raised before the loop, so the registration runs at most once per
            // process. Every later Apply only switches the locale. Without the flag, each language
            // change would build a fresh pair of Translation objects from the whole table and add
            // them to the server again.
            _loaded = true;
            // Each tuple pairs a Godot locale with a slot number: 0 selects the French field of
            // the table's value and 1 the Spanish field. Adding a language means adding a tuple
            // here, a field in the value tuple of every entry, and a branch in the selection on
            // the AddMessage line.
            foreach (var (locale, role) in new[] { ("fr", 0), ("es", 1) })
            {
                // One Translation object per language carries every message for that locale. The
                // server uses the Locale set here to decide which object answers a lookup once
                // SetLocale picks "fr" or "es".
                var tr = new Godot.Translation { Locale = locale };
                // Deconstructs each dictionary entry into its English key and its (fr, es) pair.
                // The English key becomes the message id, which is exactly the string callers pass
                // to T or F. For example, the entry "Quit" adds "Quitter" to the French object and
                // "Salir" to the Spanish one, so T("Quit") returns one of those when that locale
                // is active.
                foreach (var (en, pair) in Text)
                    tr.AddMessage(en, role == 0 ? pair.fr : pair.es);
                // Hands the finished Translation object to the server, which keeps it for every
                // later lookup. Because the collection initializer assigns through the indexer, a
                // repeated key in Text would leave only its last pair, and each English key
                // reaches the server only once per language.
                Godot.TranslationServer.AddTranslation(tr);
            }
        }
        // Accepts only "fr" or "es" and sets every other value to "en", including null and codes
        // such as "de". For example, Apply(null) yields "en", so Current reads "en" and Culture
        // gives en-CA. No English Translation object is registered, so under "en" each T call
        // finds no message and returns its English argument as written.
        Godot.TranslationServer.SetLocale(code is "fr" or "es" ? code : "en");
    }

    /// <summary> The French or Spanish translation built into the game. When it is missing, the English itself — the child never sees a broken label. </summary>
    public static string T(string english)
        => Godot.TranslationServer.Translate(english).ToString();

    /// <summary> Translate and format in one go: Lang.F("Stockfish · {0}", elo). </summary>
    public static string F(string english, params object[] args)
        => string.Format(T(english), args);

    /// <summary> The three languages, for the language buttons. </summary>
    public static readonly (string code, string name)[] All = { ("en", "English"), ("fr", "Français"), ("es", "Español") };

    /// <summary>
    /// Shared by every call to Apply and written only there, it records whether the French and
    /// Spanish objects were already added to the server. As a static bool it starts false before
    /// any member runs, even though it is declared after the code that reads it.
    /// </summary>
    private static bool _loaded;
}
