namespace CresusUpdater {
    /// <summary>
    ///   Une classe de ressource fortement typée destinée, entre autres, à la consultation des chaînes localisées.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou régénérez votre projet VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ErrorMessages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ErrorMessages() {
        }
        
        /// <summary>
        ///   Retourne l'instance ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CresusUpdater.ErrorMessages", typeof(ErrorMessages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Vous n&apos;avez pas internet, ce logiciel ne peut actuellement pas s&apos;exécuter.
        /// </summary>
        internal static string CantConnectToServer {
            get {
                return ResourceManager.GetString("CantConnectToServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Connexion à la base de données impossible..
        /// </summary>
        internal static string DataBaseConnexionError {
            get {
                return ResourceManager.GetString("DataBaseConnexionError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Sélection de la base de données impossible..
        /// </summary>
        internal static string DatabaseSelectionError {
            get {
                return ResourceManager.GetString("DatabaseSelectionError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Une erreur s&apos;est produite pendant la communication avec le serveur de licence.
        ///Cette erreur peut être due à un problème temporaire. En cas de persistance, examinez la raison de cette erreur et prenez contact avec le support..
        /// </summary>
        internal static string ErrorIntroductionText {
            get {
                return ResourceManager.GetString("ErrorIntroductionText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Voici les informations pouvant être utiles au support de la part de votre fournisseur de ce logiciel, pour diagnostiquer la situation. Il n&apos;est pas forcément nécessaire de remonter ces informations. Vous pouvez les copier-coller dans un email si désiré..
        /// </summary>
        internal static string ExtendedErrorInformation {
            get {
                return ResourceManager.GetString("ExtendedErrorInformation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Aucune licence : identifiant utilisateur non trouvé dans le serveur de licence..
        /// </summary>
        internal static string NoLicence {
            get {
                return ResourceManager.GetString("NoLicence", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Fichier de licence manquant.
        /// </summary>
        internal static string NoLicenseFile {
            get {
                return ResourceManager.GetString("NoLicenseFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Il n&apos;y a pas assez de licences disponibles sur ce système..
        /// </summary>
        internal static string NoMoreLicences {
            get {
                return ResourceManager.GetString("NoMoreLicences", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Erreur dans la requête SQL (erreur technique : contacter le support technique)..
        /// </summary>
        internal static string QueryError {
            get {
                return ResourceManager.GetString("QueryError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Erreur indéterminée..
        /// </summary>
        internal static string UnknownError {
            get {
                return ResourceManager.GetString("UnknownError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Erreur de communication avec le serveur de licence (erreur du serveur web) : code d&apos;erreur {0}..
        /// </summary>
        internal static string WebServiceError {
            get {
                return ResourceManager.GetString("WebServiceError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Requête sans proxy.
        /// </summary>
        internal static string WithoutProxy {
            get {
                return ResourceManager.GetString("WithoutProxy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Requête avec proxy.
        /// </summary>
        internal static string WithProxy {
            get {
                return ResourceManager.GetString("WithProxy", resourceCulture);
            }
        }
    }
}
