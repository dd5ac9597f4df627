/*
 * Fills a lookup table of translations passed in by the caller. Each outer key is the English text
 * exactly as the app uses it, and each value maps a LANG value cast to int onto the translated
 * text. Entries go in one at a time through AppLogic.AddToLocalizationData, so a repeated key
 * stops the load with an exception naming it, and the entries added before it stay in the table.
 * Entries up to "Uploading Attendance..." carry Spanish and Sinhala text. From "Need help?" on,
 * only Sinhala is given. The method only adds, so calling it twice on the same table throws at the
 * first key.
 */
using System.Collections.Generic;

namespace Localization
{
    public class LocalizationData
    {
        /// <summary>
        /// Only code in this assembly can call this. A null table makes the first Add throw inside
        /// the wrapper, which rethrows that message with " Key: " and the first key appended.
        /// </summary>
        internal static void LoadLocalizationData(Dictionary<string, Dictionary<int, string>> localizationData)
        {
            AppLogic.AddToLocalizationData(localizationData, "Could not find Location. Location Service should be on and set to High Accuracy.", new Dictionary<int, string>() { { (int)LANG.ES, "No se pudo encontrar la ubicación. El Servicio de ubicación debe estar activado y configurado en Alta precisión." },
                                                                                                                                                                        { (int)LANG.SL, "ජංගම දුරකථනයහි \"ස්ථාන සේවාව\" (Location) ක්\u200Dරියාත්මක කර නොමැත. එබැවින් \"ස්ථානය\" සොයා ගැනීමට නොහැකි විය." } });
            AppLogic.AddToLocalizationData(localizationData, "Please take a Snap.", new Dictionary<int, string>() { { (int)LANG.ES, "Por favor, tome una foto" },
                                                                                                                                                                        { (int)LANG.SL, "කරුණාකර \"චායාරූපයක්\" (Snap) ලබා ගන්න." } });
            // Values need not be unique: "Punch" and the later "PUNCH" carry the same Sinhala text
            // but are separate keys.
            AppLogic.AddToLocalizationData(localizationData, "Punch", new Dictionary<int, string>() { { (int)LANG.ES, "Marcar su asistencia" },
                                                                                                                                                                        { (int)LANG.SL, "වේලාව සටහන් කිරීම" } });
            AppLogic.AddToLocalizationData(localizationData, "Check Out", new Dictionary<int, string>() { { (int)LANG.ES, "Salida" },
                                                                                                                                                                        { (int)LANG.SL, "පිටවීම සලකුණු කිරීම" } });
            AppLogic.AddToLocalizationData(localizationData, "Check In", new Dictionary<int, string>() { { (int)LANG.ES, "Registrarse" },
                                                                                                                                                                        { (int)LANG.SL, "පැමිණීම සලකුණු කිරීම" } });
            AppLogic.AddToLocalizationData(localizationData, "Battery Saving Mode is On. This may not provide accurate Location.", new Dictionary<int, string>() { { (int)LANG.ES, "El modo de ahorro de batería está activado. Es posible que esto no proporcione una ubicación precisa." },
                                                                                                                                                                        { (int)LANG.SL, "බැටරි සුරැකීමේ (Battery Saving Mode) ක්\u200Dරියාවලිය සක්\u200Dරියව පවතී. මෙය නිවැරදි ස්ථානය ලබා නොදිය හැක." } });
            AppLogic.AddToLocalizationData(localizationData, "To get OTP Login to RalsaRix, Click on My Attendance and then click on Generate OTP button. If you are not able to login ask your HR to provide you OTP.", new Dictionary<int, string>() { { (int)LANG.ES, "Para obtener el inicio de sesión de Contraseña Única Ingresada (CUI) en RalsaRix, haga clic en Mi asistencia y luego haga clic en el botón Generar CUI. Si no puede iniciar sesión, solicite a su RR.HH. que le proporcione CUI." },
                                                                                                                                                                        { (int)LANG.SL, "OTP අංකය ලබා ගැනීමට, RalsaRix HRMS වෙත ප්\u200Dරවේශ වන්න. ඉන්පසු Self Service මත ක්ලික් කර ඉන්පසු Generate OTP බොත්තම ක්ලික් කරන්න. ඔබට RalsaRix HRMS වෙත ප්\u200Dරවේශ වීමට නොහැකි නම් ඔබේ OTP අංකය ලබා දෙන ලෙස HR දෙපාර්තමේන්තුවෙන් ඉල්ලා සිටින්න." } });
            // The Spanish value repeats the one given for "Check In". Only outer keys must be
            // unique, so shared translations are allowed.
            AppLogic.AddToLocalizationData(localizationData, "Register", new Dictionary<int, string>() { { (int)LANG.ES, "Registrarse" },
                                                                                                                                                                        { (int)LANG.SL, "ලියාපදිංචි වන්න" } });
            // The Sinhala value is the same Latin text as the key, so a Sinhala lookup succeeds
            // and still shows the English word.
            AppLogic.AddToLocalizationData(localizationData, "Version", new Dictionary<int, string>() { { (int)LANG.ES, "Versión" },
                                                                                                                                                                        { (int)LANG.SL, "Version" } });
            AppLogic.AddToLocalizationData(localizationData, "Registration", new Dictionary<int, string>() { { (int)LANG.ES, "Registro" },
                                                                                                                                                                        { (int)LANG.SL, "ලියාපදිංචි වීම" } });
            // The digit count exists only as text inside the key. If a caller changes its limit,
            // this key, both translations and the caller's literal must all change together, or
            // the lookup misses.
            AppLogic.AddToLocalizationData(localizationData, "Please enter 6 digits", new Dictionary<int, string>() { { (int)LANG.ES, "Ingrese 6 dígitos" },
                                                                                                                                                                        { (int)LANG.SL, "කරුණාකර ඉලක්කම් 6 ඇතුළත් කරන්න" } });
            AppLogic.AddToLocalizationData(localizationData, "Enter OTP", new Dictionary<int, string>() { { (int)LANG.ES, "Ingrese Contraseña Única Ingresada" },
                                                                                                                                                                        { (int)LANG.SL, "OTP අංකය ඇතුලත් කරන්න" } });
            AppLogic.AddToLocalizationData(localizationData, "Server not Responding. Please retry after some time.", new Dictionary<int, string>() { { (int)LANG.ES, "Servidor no responde. Vuelva a intentarlo mas tarde." },
                                                                                                                                                                        { (int)LANG.SL, "පද්ධතිය ප්\u200Dරතිචාර නොදක්වයි. කරුණාකර ටික වේලාවකට පසු නැවත උත්සාහ කරන්න." } });
            AppLogic.AddToLocalizationData(localizationData, "Use Refresh icon above to retry upload of following saved punches.", new Dictionary<int, string>() { { (int)LANG.ES, "Use el ícono Actualizar arriba para volver a intentar cargar los siguientes golpes." },
                                                                                                                                                                        { (int)LANG.SL, "පහත සඳහන් පැමිණීමේ වේලා සලකුණු යාවත්කාලීන කිරීම් නැවත උත්සාහ කිරීමට ඉහත \"Refresh\" බොත්තම ඔබන්න." } });
            AppLogic.AddToLocalizationData(localizationData, "Choose Option", new Dictionary<int, string>() { { (int)LANG.ES, "Elija Opción" },
                                                                                                                                                                        { (int)LANG.SL, "ඔබගේ අවශ්\u200Dයතාව:" } });
            AppLogic.AddToLocalizationData(localizationData, "Cancel", new Dictionary<int, string>() { { (int)LANG.ES, "Cancelar" },
                                                                                                                                                                        { (int)LANG.SL, "අවලංගු / ඉවත්වීම" } });
            AppLogic.AddToLocalizationData(localizationData, "Check Location on Map", new Dictionary<int, string>() { { (int)LANG.ES, "Comprobar ubicación en el mapa" },
                                                                                                                                                                        { (int)LANG.SL, "Google Map හි ඔබගේ ස්ථානය පරීක්ෂා කිරීම" } });
            AppLogic.AddToLocalizationData(localizationData, "Register Again", new Dictionary<int, string>() { { (int)LANG.ES, "Regístrese de nuevo" },
                                                                                                                                                                        { (int)LANG.SL, "නැවත ලියාපදිංචි වන්න" } });
            AppLogic.AddToLocalizationData(localizationData, "About", new Dictionary<int, string>() { { (int)LANG.ES, "Acerca de" },
                                                                                                                                                                        { (int)LANG.SL, "ජංගම යෙදුම ගැන දැනගන්න" } });
            AppLogic.AddToLocalizationData(localizationData, "Privacy Policy", new Dictionary<int, string>() { { (int)LANG.ES, "Política de privacidad" },
                                                                                                                                                                        { (int)LANG.SL, "රහස්යතා ප්\u200Dරතිපත්තිය" } });
            AppLogic.AddToLocalizationData(localizationData, "No Camera available to take a mandatory Punch Snap.", new Dictionary<int, string>() { { (int)LANG.ES, "No hay cámara disponible para realizar un Punch Snap obligatorio." },
                                                                                                                                                                        { (int)LANG.SL, "ඔබගේ ඡායාරූපය අනිවාර්ය වේ. ඡායාරූපයක් ගැනීමට කැමරාව ක්\u200Dරියාත්මක කර නැත." } });
            // The key ends with a space after "Status:", and a lookup must include that space to
            // match.
            AppLogic.AddToLocalizationData(localizationData, "Location Permission not Granted. Status: ", new Dictionary<int, string>() { { (int)LANG.ES, "Permiso de ubicación no concedido. Estado:" },
                                                                                                                                                                        { (int)LANG.SL, "ජංගම දුරකථනයහි \"ස්ථාන සේවාව\" (Location) ක්\u200Dරියාත්මක කිරීමට අවසර ලබා දී නොමැත." } });
            // The key ends in four periods, so a lookup written with three misses. Keys match
            // character for character.
            AppLogic.AddToLocalizationData(localizationData, "Finding your Location....", new Dictionary<int, string>() { { (int)LANG.ES, "Encontrar su ubicación ..." },
                                                                                                                                                                        { (int)LANG.SL, "ඔබ සිටිනා ස්ථානය සොයමින් පවතී..." } });
            AppLogic.AddToLocalizationData(localizationData, "No Internet Connection", new Dictionary<int, string>() { { (int)LANG.ES, "Sin conexión a Internet" },
                                                                                                                                                                        { (int)LANG.SL, "අන්තර්ජාල සම්බන්ධතාවයක් නොමැත" } });
            AppLogic.AddToLocalizationData(localizationData, "Location", new Dictionary<int, string>() { { (int)LANG.ES, "Ubicación" },
                                                                                                                                                                        { (int)LANG.SL, "ඔබ සිටිනා ස්ථානය" } });
            AppLogic.AddToLocalizationData(localizationData, "Punch is Ignored.", new Dictionary<int, string>() { { (int)LANG.ES, "El horario en Tarjeta se ignora." },
                                                                                                                                                                        { (int)LANG.SL, "සලකුණු කිරීම නොසලකා හැර ඇත." } });
            AppLogic.AddToLocalizationData(localizationData, "Remarks cannot be blank.", new Dictionary<int, string>() { { (int)LANG.ES, "Los comentarios no pueden estar en blanco." },
                                                                                                                                                                        { (int)LANG.SL, "සටහන් යෙදීම අනිවාර්ය වේ." } });
            // Like the digit count above, the 100 here is only part of the key text and its
            // translations.
            AppLogic.AddToLocalizationData(localizationData, "Remarks can have maximum 100 characters.", new Dictionary<int, string>() { { (int)LANG.ES, "Los comentarios pueden tener un máximo de 100 caracteres." },
                                                                                                                                                                        { (int)LANG.SL, "සටහන් යෙදීමට උපරිම අක්ෂර 100 කි." } });
            // Each label is looked up whole, so "Save Work Punch" is not built from "Work Punch".
            // Both need their own entries.
            AppLogic.AddToLocalizationData(localizationData, "Save Work Punch", new Dictionary<int, string>() { { (int)LANG.ES, "Marcado de Horario en Tarjeta grabado" },
                                                                                                                                                                        { (int)LANG.SL, "\"අමතර වේලා සටහන්\" Save කරන්න." } });
            AppLogic.AddToLocalizationData(localizationData, "Work Punch", new Dictionary<int, string>() { { (int)LANG.ES, "Horario en Tarjeta grabado" },
                                                                                                                                                                        { (int)LANG.SL, "අමතර වේලා සටහන්" } });


            // These upper-case menu labels are separate keys from their mixed-case forms, such as
            // "Dashboard" further down. If the passed table used a case-insensitive comparer, they
            // would collide and the load would throw at the later one.
            AppLogic.AddToLocalizationData(localizationData, "DASHBOARD", new Dictionary<int, string>() { { (int)LANG.ES, "TABLERO" },
                                                                                                                                                                        { (int)LANG.SL, "තොරතුරු පුවරුව (Dashboard)" } });
            AppLogic.AddToLocalizationData(localizationData, "TROUBLE SHOOT", new Dictionary<int, string>() { { (int)LANG.ES, "SOLUCIÓN DE PROBLEMAS" },
                                                                                                                                                                        { (int)LANG.SL, "දෝශ නිරාකරණය" } });
            AppLogic.AddToLocalizationData(localizationData, "MY ATTENDANCE", new Dictionary<int, string>() { { (int)LANG.ES, "MI ASISTENCIA" },
                                                                                                                                                                        { (int)LANG.SL, "මගේ පැමිණීම් සටහන්" } });
            AppLogic.AddToLocalizationData(localizationData, "APPLY LEAVE", new Dictionary<int, string>() { { (int)LANG.ES, "APLICAR LICENCIA" },
                                                                                                                                                                        { (int)LANG.SL, "නිවාඩු අයදුම් කිරීම" } });


            AppLogic.AddToLocalizationData(localizationData, "Missing Attendance", new Dictionary<int, string>() { { (int)LANG.ES, "Falta de asistencia" },
                                                                                                                                                                        { (int)LANG.SL, "පැමිණීම් දත්ත නොමැත" } });
            AppLogic.AddToLocalizationData(localizationData, "Uploading Attendance...", new Dictionary<int, string>() { { (int)LANG.ES, "Subiendo asistencia ..." },
                                                                                                                                                                        { (int)LANG.SL, "පැමිණීම් දත්ත උඩුගත (Upload) කරමින් පවතී..." } });


            // Each entry from here on has only a LANG.SL value. A Spanish lookup of these keys
            // finds nothing in the inner dictionary, and what is shown then depends on the caller.
            AppLogic.AddToLocalizationData(localizationData, "Need help?", new Dictionary<int, string>() { { (int)LANG.SL, "වැඩි විස්තර දැනගැනීම සඳහා" } });


            AppLogic.AddToLocalizationData(localizationData, "Register with OTP", new Dictionary<int, string>() { { (int)LANG.SL, "OTP අංකය මගින් ලියාපදිංචිය" } });
            // This wording differs from the earlier OTP instruction key, so both are separate
            // entries. Each caller gets the text for the exact sentence it passes.
            AppLogic.AddToLocalizationData(localizationData, "To get OTP Login to RalsaRix, Click on My OTP menu item and then click on Generate OTP button.", new Dictionary<int, string>() { { (int)LANG.SL, "RalsaRix වෙත OTP අංකය මගින් ලියාපදිංචි වීමට, OTP අංකය ලබා ගැනීම සඳහා RalsaRix HRMS වෙත ප්\u200Dරවේශ වන්න. Self Service මත ක්ලික් කර ඉන්පසු Generate OTP බොත්තම ක්ලික් කරන්න. ඔබට RalsaRix පද්දතියට වෙත ප්\u200Dරවේශ වීමට නොහැකි නම් ඔබේ OTP අංකය ලබා දෙන ලෙස මානව සම්පත් අංශයෙන් (HR) ඉල්ලා සිටින්න." } });
            AppLogic.AddToLocalizationData(localizationData, "Register with RalsaRix Login", new Dictionary<int, string>() { { (int)LANG.SL, "RalsaRix ගිණුම (Login) සමඟ ලියාපදිංචි වන්න" } });
            AppLogic.AddToLocalizationData(localizationData, "OR", new Dictionary<int, string>() { { (int)LANG.SL, "හෝ" } });
            AppLogic.AddToLocalizationData(localizationData, "Choose Language", new Dictionary<int, string>() { { (int)LANG.SL, "භාෂාව තෝරන්න" } });
            // The key is the English language name and only an LANG.SL value is given. It is
            // translated only when a lookup asks for LANG.SL.
            AppLogic.AddToLocalizationData(localizationData, "Sinhalese", new Dictionary<int, string>() { { (int)LANG.SL, "සිංහල" } });

            // These upper-case keys reuse the Sinhala text of "Check In", "Check Out" and "Punch"
            // above. Unlike those mixed-case twins, they have no Spanish value.
            AppLogic.AddToLocalizationData(localizationData, "CHECK IN", new Dictionary<int, string>() { { (int)LANG.SL, "පැමිණීම සලකුණු කිරීම" } });
            AppLogic.AddToLocalizationData(localizationData, "CHECK OUT", new Dictionary<int, string>() { { (int)LANG.SL, "පිටවීම සලකුණු කිරීම" } });
            AppLogic.AddToLocalizationData(localizationData, "PUNCH", new Dictionary<int, string>() { { (int)LANG.SL, "වේලාව සටහන් කිරීම" } });

            // Has the same Sinhala value as "DASHBOARD" but no Spanish one. A Spanish lookup of
            // this exact casing misses even though the upper-case form has an ES entry.
            AppLogic.AddToLocalizationData(localizationData, "Dashboard", new Dictionary<int, string>() { { (int)LANG.SL, "තොරතුරු පුවරුව (Dashboard)" } });
            AppLogic.AddToLocalizationData(localizationData, "Discussions", new Dictionary<int, string>() { { (int)LANG.SL, "සාකච්ඡා / කතාබස්" } });
            AppLogic.AddToLocalizationData(localizationData, "Help", new Dictionary<int, string>() { { (int)LANG.SL, "වැඩි විස්තර සඳහා" } });
            AppLogic.AddToLocalizationData(localizationData, "Attendance", new Dictionary<int, string>() { { (int)LANG.SL, "පැමිණීම් දත්ත" } });
            AppLogic.AddToLocalizationData(localizationData, "Apply Leave", new Dictionary<int, string>() { { (int)LANG.SL, "නිවාඩු අයදුම් කරන්න" } });

            AppLogic.AddToLocalizationData(localizationData, "Group Punch", new Dictionary<int, string>() { { (int)LANG.SL, "කණ්ඩායම් පැමිණීම සලකුණු කිරීම" } });
            AppLogic.AddToLocalizationData(localizationData, "Enter Remarks", new Dictionary<int, string>() { { (int)LANG.SL, "සටහන් යෙදීම අනිවාර්ය වේ" } });

            // Long sentence keys like this one match only when the caller passes identical text,
            // including the part in parentheses. Rewording the English means editing the key here
            // and at each use.
            AppLogic.AddToLocalizationData(localizationData, "Login to RalsaRix with same URL (company.ralsarix.com), Email / Employee Code and Password you use in web login.", new Dictionary<int, string>() { { (int)LANG.SL, "RalsaRix ගිණුම (Login) මගින් ලියාපදිංචි වීමට ඔබ වෙබ් පිවිසුමේදී (company.hrportal.example) භාවිතා කරන ඔබගේ විද්\u200Dයුත් තැපෑල / සේවක කේතය (user id) හා මුරපදය (password) භාවිතා කරන්න." } });
            AppLogic.AddToLocalizationData(localizationData, "Login", new Dictionary<int, string>() { { (int)LANG.SL, "පිවිසුම" } });
            // Dictionary lookups do not depend on insertion order, so new entries can go anywhere
            // in this method as long as each key is new.
            AppLogic.AddToLocalizationData(localizationData, "Login URL", new Dictionary<int, string>() { { (int)LANG.SL, "Web පිවිසුම" } });
        }
    }
}
