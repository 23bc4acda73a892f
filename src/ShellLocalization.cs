/*
 * Translates shell command-bar captions and tooltips from a fixed Chinese source text into the
 * current user-interface language. Texts maps each Chinese source string to a row of seven
 * translations; the Chinese text itself serves as the zh-CN form, and English is the fallback for
 * any language missing from a row. Apply walks every command bar of the shell. ApplyControl
 * translates each control's caption and tooltip through TryFindSource and recurses into popup
 * sub-menus. ApplyKnownCommand sets two history commands by command id, and
 * DisambiguateHistoryCaptions renames one of two controls that share the query history caption.
 * TranslateCommandCaption offers the same lookup for one string, as the context menu installer
 * uses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.Shell;

namespace MSSQLTool
{
    internal static class ShellLocalization
    {
        /// <summary>
        /// Language code for which the Chinese source text is returned unchanged; the rows have no
        /// entry for it.
        /// </summary>
        private const string Chinese = "zh-CN";
        private const string English = "en-US";
        private const string TraditionalChinese = "zh-TW";
        private const string Japanese = "ja-JP";
        private const string Korean = "ko-KR";
        private const string German = "de-DE";
        private const string French = "fr-FR";
        private const string Spanish = "es-ES";
        /// <summary>
        /// Command id of the execution history command; together with QueryHistoryTextCommandId it
        /// chooses the fixed captions in ApplyKnownCommand and the log lines in
        /// DisambiguateHistoryCaptions.
        /// </summary>
        private const int ExecutionHistoryCommandId = 4144;
        private const int QueryHistoryTextCommandId = QueryTextHistoryWindowCommand.CommandId;

        /// <summary>
        /// Keyed by the Chinese source text and compared ordinally. TryFindSource searches keys and
        /// every translation, so a text should appear in only one row for a lookup to land on the
        /// intended row; identical values inside one row, such as one word shared by two languages,
        /// do not affect the result.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Texts =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal)
            {
                ["工具"] = Row("Tools", "工具", "ツール", "도구", "Extras", "Outils", "Herramientas"),
                ["格式化查询"] = Row("Format Query", "格式化查詢", "クエリの書式設定", "쿼리 서식", "Abfrage formatieren", "Formater la requête", "Formatear consulta"),
                ["格式化 SQL 查询（按住 Shift 可打开高级选项）"] = Row("Format the SQL query (hold Shift for advanced options)", "格式化 SQL 查詢（按住 Shift 可開啟進階選項）", "SQL クエリを書式設定します（Shift で詳細オプション）", "SQL 쿼리 서식을 지정합니다(Shift로 고급 옵션).", "SQL-Abfrage formatieren (Shift für erweiterte Optionen)", "Formater la requête SQL (Maj pour les options avancées)", "Formatear la consulta SQL (Mayús para opciones avanzadas)"),
                ["结果集面板"] = Row("Result panel", "結果集面板", "結果セットパネル", "결과 집합 패널", "Ergebnisbereich", "Panneau de résultats", "Panel de resultados"),
                ["显示结果集面板（选中单元格即可看到数量、合计、平均、最小、最大、去重）"] = Row("Show the result panel (select cells to see count, sum, average, min, max and distinct)", "顯示結果集面板（選取儲存格即可看到數量、合計、平均、最小、最大、去除重複）", "結果セットパネルを表示します（セルを選択すると件数、合計、平均、最小、最大、重複を確認できます）", "결과 집합 패널을 표시합니다(셀을 선택하면 개수, 합계, 평균, 최소, 최대, 고유값을 볼 수 있습니다).", "Ergebnisbereich anzeigen (Zellen auswählen für Anzahl, Summe, Mittelwert, Min, Max und Eindeutige)", "Afficher le panneau de résultats (sélectionnez des cellules pour le nombre, la somme, la moyenne, le min, le max et les valeurs distinctes)", "Mostrar el panel de resultados (seleccione celdas para ver recuento, suma, media, mín., máx. y distintos)"),
                ["将结果网格导出为临时表"] = Row("Export grid to temp table", "將結果格線匯出為暫存表", "結果グリッドを一時テーブルにエクスポート", "결과 표를 임시 테이블로 내보내기", "Grid in temporäre Tabelle exportieren", "Exporter la grille vers une table temporaire", "Exportar la cuadrícula a una tabla temporal"),
                ["在新窗口生成对象定义脚本"] = Row("Script object definition in a new window", "在新視窗產生物件定義指令碼", "新しいウィンドウでオブジェクト定義をスクリプト化", "새 창에서 개체 정의 스크립트 생성", "Objektdefinition in neuem Fenster skripten", "Générer le script de définition dans une nouvelle fenêtre", "Generar script de definición en una ventana nueva"),
                ["快速搜索"] = Row("Quick Search", "快速搜尋", "クイック検索", "빠른 검색", "Schnellsuche", "Recherche rapide", "Búsqueda rápida"),
                ["代码片段管理器"] = Row("Snippet Manager", "程式碼片段管理員", "スニペット マネージャー", "코드 조각 관리자", "Snippet-Manager", "Gestionnaire d'extraits", "Administrador de fragmentos"),
                ["选择当前语句"] = Row("Select Current Statement", "選取目前陳述式", "現在のステートメントを選択", "현재 문 선택", "Aktuelle Anweisung auswählen", "Sélectionner l'instruction actuelle", "Seleccionar instrucción actual"),
                ["选择光标所在的 SQL 语句（Shift+F5）"] = Row("Select the SQL statement at the caret (Shift+F5)", "選取游標所在的 SQL 陳述式（Shift+F5）", "カーソル位置の SQL ステートメントを選択します（Shift+F5）", "커서 위치의 SQL 문을 선택합니다(Shift+F5).", "SQL-Anweisung an der Einfügemarke auswählen (Umschalt+F5)", "Sélectionner l'instruction SQL au curseur (Maj+F5)", "Seleccionar la instrucción SQL en el cursor (Mayús+F5)"),
                ["切换块注释"] = Row("Toggle Block Comment", "切換區塊註解", "ブロック コメントの切り替え", "블록 주석 전환", "Blockkommentar umschalten", "Basculer le commentaire de bloc", "Alternar comentario de bloque"),
                ["使用 /* */ 包裹所选 SQL，或移除光标处的块注释"] = Row("Wrap the selected SQL in /* */ or remove the block comment at the caret", "使用 /* */ 包住選取的 SQL，或移除游標處的區塊註解", "選択した SQL を /* */ で囲むか、カーソル位置のブロック コメントを削除します", "선택한 SQL을 /* */로 감싸거나 커서 위치의 블록 주석을 제거합니다.", "Ausgewähltes SQL in /* */ einschließen oder den Blockkommentar an der Einfügemarke entfernen", "Entourer le SQL sélectionné de /* */ ou supprimer le commentaire de bloc au curseur", "Rodear el SQL seleccionado con /* */ o quitar el comentario de bloque en el cursor"),
                ["查询历史"] = Row("Query History", "查詢歷程", "クエリ履歴", "쿼리 기록", "Abfrageverlauf", "Historique des requêtes", "Historial de consultas"),
                ["执行历史"] = Row("Execution History", "執行歷史", "実行履歴", "실행 기록", "Ausführungsverlauf", "Historique d'exécution", "Historial de ejecución"),
                ["代码分析"] = Row("Code Analysis", "程式碼分析", "コード分析", "코드 분석", "Codeanalyse", "Analyse du code", "Análisis de código"),
                ["修复光标处的问题"] = Row("Fix Problem at Caret", "修正游標處的問題", "カーソル位置の問題を修正", "커서 위치의 문제 해결", "Problem an der Einfügemarke beheben", "Corriger le problème au curseur", "Corregir el problema en el cursor"),
                ["重命名"] = Row("Rename", "重新命名", "名前の変更", "이름 바꾸기", "Umbenennen", "Renommer", "Cambiar nombre"),
                ["为对象名添加架构"] = Row("Qualify Object Names", "限定物件名稱", "オブジェクト名の修飾", "개체 이름 한정", "Objektnamen qualifizieren", "Qualifier les noms d'objet", "Calificar nombres de objeto"),
                ["统计信息摘要"] = Row("Statistics Summary", "統計資訊摘要", "統計情報の概要", "통계 정보 요약", "Statistikzusammenfassung", "Résumé des statistiques", "Resumen de estadísticas"),
                ["打开最近捕获的 SET STATISTICS IO/TIME 输出摘要。"] = Row("Open the summary of the most recently captured SET STATISTICS IO/TIME output.", "開啟最近擷取的 SET STATISTICS IO/TIME 輸出摘要。", "最近取得した SET STATISTICS IO/TIME 出力の概要を開きます。", "가장 최근에 캡처한 SET STATISTICS IO/TIME 출력 요약을 엽니다.", "Zusammenfassung der zuletzt erfassten SET STATISTICS IO/TIME-Ausgabe öffnen.", "Ouvrir le résumé de la dernière sortie SET STATISTICS IO/TIME capturée.", "Abrir el resumen de la última salida de SET STATISTICS IO/TIME capturada."),
                ["服务器健康面板"] = Row("Server Health Dashboard", "伺服器健康面板", "サーバー正常性ダッシュボード", "서버 상태 대시보드", "Serverintegrität", "Tableau de bord d'intégrité du serveur", "Panel de estado del servidor"),
                ["SQL Server 版本信息"] = Row("SQL Server Builds", "SQL Server 版本資訊", "SQL Server ビルド情報", "SQL Server 빌드 정보", "SQL Server-Builds", "Versions de SQL Server", "Versiones de SQL Server"),
                ["数据传输"] = Row("Data Transfer", "資料傳輸", "データ転送", "데이터 전송", "Datenübertragung", "Transfert de données", "Transferencia de datos"),
                ["同步到 GitHub"] = Row("Sync to GitHub", "同步到 GitHub", "GitHub に同期", "GitHub에 동기화", "Mit GitHub synchronisieren", "Synchroniser avec GitHub", "Sincronizar con GitHub"),
                ["模板语句"] = Row("Query Templates", "範本陳述式", "クエリ テンプレート", "쿼리 템플릿", "Abfragevorlagen", "Modèles de requête", "Plantillas de consulta"),
                ["浏览模板语句库：竖向分类树即模板文件夹层级，可新建/重命名/删除分类与语句，双击或回车插入编辑器（Ctrl+Alt+T）"] = Row("Browse the template library: the tree mirrors the template folders; create/rename/delete categories and statements; double-click or press Enter to insert (Ctrl+Alt+T)", "瀏覽範本陳述式庫：樹狀分類即範本資料夾階層，可新建/重新命名/刪除分類與陳述式，按兩下或按 Enter 插入編輯器（Ctrl+Alt+T）", "テンプレート ライブラリを参照します。ツリーはテンプレート フォルダーに対応し、カテゴリとステートメントの作成/名前変更/削除、ダブルクリックまたは Enter で挿入できます（Ctrl+Alt+T）", "템플릿 라이브러리를 찾아봅니다. 트리는 템플릿 폴더를 반영하며 범주/문을 만들거나 이름을 바꾸거나 삭제하고 두 번 클릭하거나 Enter를 눌러 삽입합니다(Ctrl+Alt+T).", "Vorlagenbibliothek durchsuchen: Der Baum entspricht den Vorlagenordnern; Kategorien und Anweisungen erstellen/umbenennen/löschen; Doppelklick oder Eingabe zum Einfügen (Strg+Alt+T)", "Parcourir la bibliothèque de modèles : l'arborescence reflète les dossiers ; créer/renommer/supprimer catégories et instructions ; double-clic ou Entrée pour insérer (Ctrl+Alt+T)", "Examinar la biblioteca de plantillas: el árbol refleja las carpetas; crear/cambiar nombre/eliminar categorías e instrucciones; doble clic o Entrar para insertar (Ctrl+Alt+T)"),
                ["刷新补全缓存"] = Row("Refresh Completion Cache", "重新整理補全快取", "入力候補キャッシュを更新", "완성 캐시 새로 고침", "Vervollständigungscache aktualisieren", "Actualiser le cache de complétion", "Actualizar caché de finalización"),
                ["丢弃 SQL 补全元数据缓存并重新加载（适用于其他人在服务器上修改了表结构的情况）"] = Row("Discard and reload the SQL completion metadata cache (for example after someone changed a table on the server)", "捨棄並重新載入 SQL 補全中繼資料快取（例如其他人在伺服器上修改了資料表結構）", "SQL 入力候補メタデータ キャッシュを破棄して再読み込みします（サーバー上のテーブルが変更された場合など）", "SQL 완성 메타데이터 캐시를 삭제하고 다시 로드합니다(다른 사람이 서버에서 테이블 구조를 변경한 경우 등).", "SQL-Vervollständigungsmetadaten-Cache verwerfen und neu laden (z. B. nachdem jemand eine Tabelle auf dem Server geändert hat)", "Supprimer et recharger le cache des métadonnées de complétion SQL (par exemple après une modification de table sur le serveur)", "Descartar y recargar la caché de metadatos de finalización SQL (por ejemplo, tras cambiar una tabla en el servidor)"),
                ["结构对比"] = Row("Schema Compare", "結構對比", "スキーマ比較", "스키마 비교", "Schemavergleich", "Comparaison de schémas", "Comparar esquemas"),
                ["比较两个数据库的结构差异，并生成同步脚本"] = Row("Compare two databases and generate a synchronization script", "比較兩個資料庫的結構差異，並產生同步指令碼", "2 つのデータベースの構造を比較し、同期スクリプトを生成します", "두 데이터베이스의 구조를 비교하고 동기화 스크립트를 생성합니다.", "Zwei Datenbanken vergleichen und ein Synchronisierungsskript generieren", "Comparer deux bases de données et générer un script de synchronisation", "Comparar dos bases de datos y generar un script de sincronización"),
                ["设置"] = Row("Settings", "設定", "設定", "설정", "Einstellungen", "Paramètres", "Configuración"),
                ["关于"] = Row("About", "關於", "バージョン情報", "정보", "Info", "À propos", "Acerca de")
            };

        /// <summary>
        /// Builds one translation row. The argument order must follow the language assignments
        /// below; every value is a string, so a swapped pair would still compile.
        /// </summary>
        private static Dictionary<string, string> Row(
            string english,
            string traditional,
            string japanese,
            string korean,
            string german,
            string french,
            string spanish)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [English] = english,
                [TraditionalChinese] = traditional,
                [Japanese] = japanese,
                [Korean] = korean,
                [German] = german,
                [French] = french,
                [Spanish] = spanish
            };
        }

        /// <summary>
        /// Returns at once off the UI thread, where ThreadHelper.CheckAccess is false; an exception
        /// while getting or walking the bars is logged at debug level. It can run again after a
        /// language change, because lookups also match captions that are already in another
        /// language.
        /// </summary>
        public static void Apply()
        {
            if (!ThreadHelper.CheckAccess())
            {
                return;
            }

            try
            {
                var dte = Package.GetGlobalService(typeof(DTE)) as DTE2;
                if (dte == null || !(dte.CommandBars is CommandBars commandBars))
                {
                    return;
                }

                foreach (CommandBar commandBar in commandBars)
                {
                    ApplyBar(commandBar);
                }
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not localize the shell command bars.");
            }
        }

        /// <summary>
        /// Translates every control of one bar while collecting them, then checks that bar alone
        /// for duplicate history captions; if enumeration throws partway, the controls gathered so
        /// far are still checked.
        /// </summary>
        private static void ApplyBar(CommandBar commandBar)
        {
            if (commandBar == null)
            {
                return;
            }

            var controls = new List<CommandBarControl>();
            try
            {
                foreach (CommandBarControl control in commandBar.Controls)
                {
                    controls.Add(control);
                    ApplyControl(control);
                }
            }
            catch (Exception)
            {
            }

            DisambiguateHistoryCaptions(controls);
        }

        /// <summary>
        /// Works on captions already translated by ApplyControl and compares them with the Chinese
        /// query history text, so it acts only on controls still showing that text. It needs at
        /// least two such controls. It picks the one whose tooltip contains a fixed marker text, or
        /// else the only one with a non-empty tooltip, and gives up if neither rule picks out a
        /// single control.
        /// </summary>
        private static void DisambiguateHistoryCaptions(List<CommandBarControl> controls)
        {
            if (controls == null || controls.Count < 2)
            {
                return;
            }

            var duplicates = new List<CommandBarControl>();
            foreach (CommandBarControl control in controls)
            {
                var caption = SafeCaption(control);

                var commandId = ResolveCommandId(control);
                if (commandId == ExecutionHistoryCommandId || commandId == QueryHistoryTextCommandId)
                {
                    // Logs every control carrying either history command id, with its caption and
                    // tooltip, whether or not duplicates turn up.
                    MSSQLToolPackage._logger?.Info(
                        "HISTORY-MENU id=" + commandId + " caption='" + caption + "' tooltip='" + SafeTooltip(control) + "'");
                }

                if (string.Equals(caption, "查询历史", StringComparison.Ordinal))
                {
                    duplicates.Add(control);
                }
            }

            if (duplicates.Count < 2)
            {
                return;
            }

            CommandBarControl executionHistory = null;
            foreach (CommandBarControl control in duplicates)
            {
                if (SafeTooltip(control).IndexOf("SQL Prompt", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    executionHistory = control;
                    break;
                }
            }

            // Example: with three duplicates where only the second has a tooltip, tooltipCount is
            // 1 and the second is chosen; with two tooltips the count is 2 and none is chosen.
            if (executionHistory == null)
            {
                var tooltipCount = 0;
                CommandBarControl tooltipControl = null;
                foreach (CommandBarControl control in duplicates)
                {
                    if (SafeTooltip(control).Length > 0)
                    {
                        tooltipCount++;
                        tooltipControl = control;
                    }
                }

                if (tooltipCount == 1)
                {
                    executionHistory = tooltipControl;
                }
            }

            if (executionHistory == null)
            {
                return;
            }

            // Renames only the first duplicate other than the chosen one, writing the Chinese
            // execution history text directly without a table lookup, and then stops; with three
            // duplicates the third keeps its caption.
            foreach (CommandBarControl control in duplicates)
            {
                if (!ReferenceEquals(control, executionHistory))
                {
                    SetCaption(control, "执行历史");
                    return;
                }
            }
        }

        /// <summary>
        /// Returns an empty string for a null control, a null caption or a control that throws, so
        /// callers can compare and measure the result without further checks.
        /// </summary>
        private static string SafeCaption(CommandBarControl control)
        {
            try
            {
                return control?.Caption ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Works like SafeCaption for the tooltip; an empty result counts as having no tooltip when
        /// a duplicate is chosen.
        /// </summary>
        private static string SafeTooltip(CommandBarControl control)
        {
            try
            {
                return control?.TooltipText ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes only when the text differs, which skips a property set that would change nothing;
        /// errors are ignored.
        /// </summary>
        private static void SetCaption(CommandBarControl control, string caption)
        {
            try
            {
                if (control != null && !string.Equals(control.Caption, caption, StringComparison.Ordinal))
                {
                    control.Caption = caption;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns 0 for a null control or one whose Id cannot be read.
        /// </summary>
        private static int ResolveCommandId(CommandBarControl control)
        {
            try
            {
                return control == null ? 0 : control.Id;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Caption and tooltip are translated separately, and a text not in the table is left as it
        /// is. ApplyKnownCommand runs even if that step threw, and a popup's sub-bar is walked
        /// through ApplyBar, so nested menus of any depth are covered.
        /// </summary>
        private static void ApplyControl(CommandBarControl control)
        {
            if (control == null)
            {
                return;
            }

            try
            {
                if (TryFindSource(control.Caption, out _, out var localizedCaption))
                {
                    control.Caption = localizedCaption;
                }

                // Tooltips use the same table, which is why the long descriptive texts are among
                // its keys.
                if (TryFindSource(control.TooltipText, out _, out var localizedTooltip))
                {
                    control.TooltipText = localizedTooltip;
                }
            }
            catch (Exception)
            {
                // Ignore controls that do not expose captions or become invalid on reload.
            }

            ApplyKnownCommand(control);

            if (control is CommandBarPopup popup)
            {
                try
                {
                    ApplyBar(popup.CommandBar);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Sets the caption of the two history commands by their id, whatever their current text
        /// is; any other id returns without a change.
        /// </summary>
        private static void ApplyKnownCommand(CommandBarControl control)
        {
            try
            {
                string sourceCaption;
                switch (ResolveCommandId(control))
                {
                    case ExecutionHistoryCommandId:
                        sourceCaption = "执行历史";
                        break;
                    case QueryHistoryTextCommandId:
                        sourceCaption = "查询历史";
                        break;
                    default:
                        return;
                }

                // Example: under ko-KR the query history id gets its row's ko-KR value. Under a
                // language with no entry, such as it-IT, it gets the row's en-US value, and under
                // zh-CN the Chinese source text itself.
                var localizedCaption = LocalizationManager.CurrentLanguage == Chinese
                    ? sourceCaption
                    : Texts[sourceCaption].TryGetValue(LocalizationManager.CurrentLanguage, out var translated)
                        ? translated
                        : Texts[sourceCaption][English];

                if (!string.Equals(control.Caption, localizedCaption, StringComparison.Ordinal))
                {
                    control.Caption = localizedCaption;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the caption in the current language when it matches any known form of a text;
        /// otherwise, including for null or empty input, it returns the input unchanged.
        /// </summary>
        internal static string TranslateCommandCaption(string caption)
        {
            return TryFindSource(caption, out _, out var localized) ? localized : caption;
        }

        /// <summary>
        /// Linear scan of all rows: a row matches when the value equals its Chinese key or any of
        /// its translations, compared ordinally, and the first match in enumeration order wins.
        /// Example: with language fr-FR, the value "Rename" matches the row for 重命名 through its
        /// en-US entry, giving that source and the localized text "Renommer". With no match, both
        /// outputs stay null and the result is false.
        /// </summary>
        private static bool TryFindSource(string value, out string source, out string localized)
        {
            source = null;
            localized = null;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            foreach (var pair in Texts)
            {
                if (!string.Equals(pair.Key, value, StringComparison.Ordinal) &&
                    !pair.Value.Values.Any(translation => string.Equals(translation, value, StringComparison.Ordinal)))
                {
                    continue;
                }

                source = pair.Key;
                // Chooses the text as ApplyKnownCommand does: the key itself for zh-CN, otherwise
                // the row's entry for the current language, and failing that its English text.
                localized = LocalizationManager.CurrentLanguage == Chinese
                    ? pair.Key
                    : pair.Value.TryGetValue(LocalizationManager.CurrentLanguage, out var translated)
                        ? translated
                        : pair.Value[English];
                return true;
            }

            return false;
        }
    }
}
