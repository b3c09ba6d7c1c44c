/*
 * Holds the page-layout constants for business documents and turns them into prompt text.
 * PromptBlock picks a block by host name. The Word block builds its margins, font sizes, indent
 * and line lengths from the constants below. The Excel block is fixed text, and any other host
 * gets an empty string. PriorityBlock is separate, host-independent text that ranks the user's
 * explicit requests above the standard. Mm and ToMm convert between millimetres and typographic
 * points.
 */
using System;

namespace DeepSeekAgent
{
    /// <summary>
    /// Эталон ГОСТ Р 7.0.97-2025 («Организационно-распорядительная документация. Требования
    /// к оформлению документов»). В промпт стандарт подставляется отсюда.
    /// </summary>
    public static class Gost
    {
        public const string Name = "ГОСТ Р 7.0.97-2025";

        /// <summary>
        /// One point is 1/72 inch and an inch is 25.4 mm, so 72 / 25.4 ≈ 2.8346457 points per
        /// millimetre.
        /// </summary>
        public const double MmToPt = 2.8346457;

        /// <summary>
        /// For example, Mm(MarginLeftMm) = 20 × 2.8346457 ≈ 56.69 pt, and ToMm(56.69) returns about
        /// 20.
        /// </summary>
        public static double Mm(double mm) { return mm * MmToPt; }
        public static double ToMm(double points) { return points / MmToPt; }

        /// <summary>
        /// The comparison is exact and case-sensitive: only "Word" and "Excel" produce text, and
        /// null or any other value falls through to the empty string.
        /// </summary>
        public static string PromptBlock(string hostName)
        {
            // Whole-number doubles such as 20 print as "20". The fixed "13" sits between FontMin
            // and FontMax, giving "12, 13 или 14". The indent is formatted as "1.25" or "1,25"
            // depending on culture, then the dot is replaced, so the prompt always shows "1,25".
            if (hostName == "Word")
                return "\nОФОРМЛЕНИЕ ПО ГОСТ Р 7.0.97-2025 (по умолчанию для деловых документов — писем, " +
                    "приказов, протоколов, актов, справок, договоров):\n" +
                    "- Поля страницы: левое " + Gost.MarginLeftMm + " мм, правое " + Gost.MarginRightMm +
                    " мм, верхнее " + Gost.MarginTopMm + " мм, нижнее " + Gost.MarginBottomMm +
                    " мм. Для документов со сроком хранения свыше 10 лет левое поле — " +
                    Gost.MarginLongTermLeftMm + " мм.\n" +
                    "- Размер шрифта основного текста: " + Gost.FontMin + ", 13 или " + Gost.FontMax +
                    " пт, во всём документе один. В таблицах, реквизитах справочных данных и в отметке об " +
                    "исполнителе можно на 2 пункта меньше. Гарнитура одна на весь документ (обычно Times New " +
                    "Roman; если у организации в фирменном стиле задана своя — бери её).\n" +
                    "- Межстрочный интервал 1–1,5; многострочные реквизиты — через 1 интервал; между абзацами " +
                    "дополнительный интервал.\n" +
                    "- Абзацный отступ основного текста — " + Gost.IndentCm.ToString("0.00").Replace('.', ',') + " см. Текст выравнивается ПО ШИРИНЕ.\n" +
                    "- Заголовок к тексту обязателен (кроме коротких писем-ответов). Дата — словесно-цифровым " +
                    "способом: «08 августа 2026 г.».\n" +
                    "- Нумерация страниц — со второй, посередине верхнего поля, не ближе " +
                    Gost.PageNumberEdgeMm + " мм к краю листа.\n" +
                    "- Длина строки реквизита: не более " + Gost.LineLengthCornerCm + " см при угловом " +
                    "расположении и не более " + Gost.LineLengthLongitudinalCm + " см при продольном.\n" +
                    "- Таблицы и картинки не должны выходить за границы полей.\n";
            // This block uses none of the constants: the 9 pt minimum and the 10 mm print margin
            // are written literally.
            if (hostName == "Excel")
                return "\nОФОРМЛЕНИЕ ЛИСТА (по духу ГОСТ Р 7.0.97-2025, он же задаёт вид печатной формы):\n" +
                    "- Шрифт не мельче 9 пт; заголовки таблицы выделены, данные выровнены (числа вправо, текст влево).\n" +
                    "- Текст не должен быть визуально обрезан соседней ячейкой: подбирай ширину столбцов " +
                    "(Columns.AutoFit) или включай перенос по словам.\n" +
                    "- Лист должен помещаться по ширине при печати: PageSetup.Zoom = false и FitToPagesWide = 1, " +
                    "поля печати не меньше 10 мм.\n" +
                    "- Если строк много — закрепи и повторяй шапку при печати (PageSetup.PrintTitleRows = " +
                    "\"$1:$1\").\n";
            // An empty string lets callers append the result for any host without checking it.
            return "";
        }

        /// <summary>
        /// Margins are in millimetres; through Mm, 20 mm ≈ 56.69 pt and 10 mm ≈ 28.35 pt.
        /// </summary>
        public const double MarginLeftMm = 20;
        public const double MarginRightMm = 10;
        public const double MarginTopMm = 20;
        public const double MarginBottomMm = 20;
        // Документы со сроком хранения свыше 10 лет: левое поле расширяется, иначе подшивка
        // закроет текст.
        public const double MarginLongTermLeftMm = 30;

        /// <summary>
        /// FontSmallMin is FontMin minus the 2-point reduction that the Word block allows for
        /// tables and reference details.
        /// </summary>
        public const int FontMin = 12;
        public const int FontMax = 14;
        public const int FontSmallMin = 10;
        /// <summary>
        /// The Word block writes its spacing range "1–1,5" literally rather than from this value.
        /// </summary>
        public const double LineSpacingMax = 1.5;

        public const double IndentCm = 1.25;
        /// <summary>
        /// IndentPt is IndentCm in points: 12.5 mm × 2.8346457 ≈ 35.43.
        /// </summary>
        public const double IndentPt = 35.43;

        // Максимальная длина строки реквизита на бланке: 8 см при угловом расположении
        // и 12 см при продольном.
        public const double LineLengthCornerCm = 8.0;
        public const double LineLengthLongitudinalCm = 12.0;

        /// <summary>
        /// The Word block uses this as the minimum distance from the page number to the sheet edge.
        /// </summary>
        public const double PageNumberEdgeMm = 10;

        /// <summary>
        /// Указание за ГОСТом. Жёсткий потолок шрифта заставлял модель ставить
        /// 13, а вычитку — переставлять в 16: одно правило ругало собственное
        /// исполнение человеческой задачи. Пользователь сказал — делаем.
        /// </summary>
        public static string PriorityBlock
        {
            // The text is rebuilt on every read, ignores the host, and names set_format_rules both
            // for cancelled rules and for the restore case.
            get
            {
                return
                    "\nПРИОРИТЕТ УКАЗАНИЙ ПОЛЬЗОВАТЕЛЯ НАД ГОСТ Р 7.0.97-2025:\n" +
                    "- Стандарт — это значение по умолчанию, а не закон. Прямая просьба пользователя " +
                    "(«шрифт 16», «поля по 15 мм», «выровняй по левому краю», «без отступов», " +
                    "«сделай как в этом образце») ВАЖНЕЕ любого пункта стандарта. Выполняй её " +
                    "молча, не спорь и не возвращай оформление «как по ГОСТу» при следующих " +
                    "правках.\n" +
                    "- Сделав такую правку, СРАЗУ вызови set_format_rules с кодами правил, которые " +
                    "пользователь отменил, — иначе автоматическая проверка будет считать его требование " +
                    "ошибкой и ты начнёшь чинить то, что человек просил сделать именно так.\n" +
                    "- Требования пользователя действуют до конца диалога. Отменить их может только он " +
                    "сам («верни по ГОСТу») — тогда вызови set_format_rules с restore.\n";
            }
        }
    }
}
