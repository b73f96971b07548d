/*
 * Translates the French text of a Windows Forms interface into the user's chosen language and
 * stores that choice in a small per-user file. Load reads the stored code at startup and Save
 * writes a new one. Both set the shared CurrentCode that T reads on every lookup. T finds a French
 * source string in the Translations table and uses the language's position in Languages to pick a
 * column. It falls back to English, or to the French text itself, when an entry is missing. Apply
 * and ApplyMenu walk controls, menu items and grid headers, keep each original string in its Tag
 * and show T's result, so they can run again after the language changes.
 */
namespace Peldevik.DragRacing.Local;

/// <summary>
/// All state is static, so one language applies to every form at once. Forms that were already
/// translated change only when Apply is called on them again.
/// </summary>
internal static class UiText
{
    /// <summary>
    /// Order here is part of the contract. Entry 0 must stay French, because French is the
    /// untranslated source and T skips it. Entries 1 to 9 line up one-to-one with the nine values
    /// of each Translations row. Inserting a language anywhere but the end shifts every column
    /// after it. A new language therefore needs a new last entry here and a matching last value
    /// appended to every row.
    /// </summary>
    public static readonly AppLanguage[] Languages =
    [
        new ("fr", "French", "Français"),
        new ("en", "English", "English"),
        new ("de", "German", "Deutsch"),
        new ("it", "Italian", "Italiano"),
        new ("es", "Spanish", "Español"),
        new ("pt", "Portuguese", "Português"),
        new ("zh", "Chinese", "中文"),
        new ("th", "Thai", "ไทย"),
        new ("fil", "Filipino", "Filipino"),
        new ("hi", "Hindi", "हिन्दी")
    ];

    /// <summary>
    /// Each key is the exact source text written in the forms, mostly French without accents, and a
    /// few keys are English phrases looked up the same way. Each value array holds the translations
    /// in Languages order minus French: English, German, Italian, Spanish, Portuguese, Chinese,
    /// Thai, Filipino, Hindi. Ordinal comparison means case, accents, spacing and trailing "..."
    /// must match character for character, or T returns the source unchanged. Because the
    /// initializer uses indexer assignment, a repeated key would quietly replace the earlier row
    /// instead of throwing. Where a cell repeats the English word, that language simply shows the
    /// English term.
    /// </summary>
    private static readonly Dictionary<string, string[]> Translations = new(StringComparer.Ordinal)
    {
        ["Fichier"] = ["File", "Datei", "File", "Archivo", "Ficheiro", "文件", "ไฟล์", "File", "फ़ाइल"],
        ["Creer evenement"] = ["Create event", "Event erstellen", "Crea evento", "Crear evento", "Criar evento", "创建赛事", "สร้างอีเวนต์", "Gumawa ng event", "इवेंट बनाएं"],
        ["Charger .evt"] = ["Load .evt", ".evt laden", "Carica .evt", "Cargar .evt", "Carregar .evt", "加载 .evt", "โหลด .evt", "Buksan .evt", ".evt खोलें"],
        ["Exporter .evt"] = ["Export .evt", ".evt exportieren", "Esporta .evt", "Exportar .evt", "Exportar .evt", "导出 .evt", "ส่งออก .evt", "I-export .evt", ".evt निर्यात करें"],
        ["Quitter"] = ["Exit", "Beenden", "Esci", "Salir", "Sair", "退出", "ออก", "Lumabas", "बाहर निकलें"],
        ["Parametres"] = ["Settings", "Einstellungen", "Impostazioni", "Ajustes", "Definições", "设置", "ตั้งค่า", "Settings", "सेटिंग्स"],
        ["Gestion des concurrents"] = ["Competitors", "Teilnehmer", "Concorrenti", "Participantes", "Concorrentes", "参赛者", "ผู้เข้าแข่งขัน", "Mga kalahok", "प्रतियोगी"],
        ["Mode classes"] = ["Class modes", "Klassenmodi", "Modalità classi", "Modos de clase", "Modos de classe", "组别模式", "โหมดรุ่น", "Class modes", "क्लास मोड"],
        ["Gestion des runs"] = ["Run management", "Run-Verwaltung", "Gestione run", "Gestión de runs", "Gestão de runs", "轮次管理", "จัดการรัน", "Pamamahala ng run", "रन प्रबंधन"],
        ["Resultats"] = ["Results", "Ergebnisse", "Risultati", "Resultados", "Resultados", "成绩", "ผลลัพธ์", "Mga resulta", "परिणाम"],
        ["Aide"] = ["Help", "Hilfe", "Aiuto", "Ayuda", "Ajuda", "帮助", "ช่วยเหลือ", "Tulong", "सहायता"],
        ["Langue"] = ["Language", "Sprache", "Lingua", "Idioma", "Idioma", "语言", "ภาษา", "Wika", "भाषा"],
        ["Mode feux"] = ["Tree mode", "Ampelmodus", "Modo luci", "Modo luces", "Modo luzes", "灯树模式", "โหมดไฟ", "Tree mode", "ट्री मोड"],
        ["Nouveau run"] = ["New run", "Neuer Run", "Nuovo run", "Nuevo run", "Novo run", "新轮次", "รันใหม่", "Bagong run", "नया रन"],
        ["AUTOSTART"] = ["AUTOSTART", "AUTOSTART", "AUTOSTART", "AUTOSTART", "AUTOSTART", "自动启动", "เริ่มอัตโนมัติ", "AUTOSTART", "ऑटोस्टार्ट"],
        ["FREE PRACTICE"] = ["FREE PRACTICE", "FREIES TRAINING", "PROVE LIBERE", "ENTRENOS LIBRES", "TREINOS LIVRES", "自由练习", "ซ้อมอิสระ", "FREE PRACTICE", "फ्री प्रैक्टिस"],
        ["FREE PRACTICE ACTIF"] = ["FREE PRACTICE ACTIVE", "FREIES TRAINING AKTIV", "PROVE LIBERE ATTIVE", "ENTRENOS LIBRES ACTIVO", "TREINOS LIVRES ATIVO", "自由练习开启", "เปิดซ้อมอิสระ", "AKTIBO ANG FREE PRACTICE", "फ्री प्रैक्टिस सक्रिय"],
        ["Run suivant"] = ["Next run", "Nächster Run", "Run successivo", "Run siguiente", "Próximo run", "下一轮", "รันถัดไป", "Susunod na run", "अगला रन"],
        ["Appeler au depart"] = ["Call to start", "Zum Start rufen", "Chiama alla partenza", "Llamar a salida", "Chamar para partida", "叫到发车区", "เรียกเข้าจุดปล่อยตัว", "Tawagin sa start", "स्टार्ट पर बुलाएं"],
        ["Inverser positions"] = ["Swap lanes", "Bahnen tauschen", "Inverti corsie", "Invertir pistas", "Trocar pistas", "交换车道", "สลับเลน", "Pagpalitin ang lane", "लेन बदलें"],
        ["Reset"] = ["Reset", "Reset", "Reset", "Reset", "Reset", "复位", "รีเซ็ต", "Reset", "रीसेट"],
        ["Recalculer"] = ["Recalculate", "Neu berechnen", "Ricalcola", "Recalcular", "Recalcular", "重新计算", "คำนวณใหม่", "Kalkulahin muli", "फिर गणना करें"],
        ["Actualiser"] = ["Refresh", "Aktualisieren", "Aggiorna", "Actualizar", "Atualizar", "刷新", "รีเฟรช", "I-refresh", "रीफ्रेश"],
        ["Categorie"] = ["Category", "Kategorie", "Categoria", "Categoría", "Categoria", "类别", "หมวดหมู่", "Kategorya", "श्रेणी"],
        ["Toutes"] = ["All", "Alle", "Tutte", "Todas", "Todas", "全部", "ทั้งหมด", "Lahat", "सभी"],
        ["Heure du jour recue"] = ["Received time of day", "Empfangene Tageszeit", "Ora del giorno ricevuta", "Hora del día recibida", "Hora do dia recebida", "收到的日时", "เวลาที่ได้รับ", "Natanggap na oras", "प्राप्त दिन का समय"],
        ["Calcul"] = ["Calculation", "Berechnung", "Calcolo", "Cálculo", "Cálculo", "计算", "คำนวณ", "Kalkulasyon", "गणना"],
        ["Vert"] = ["Green", "Grün", "Verde", "Verde", "Verde", "绿灯", "เขียว", "Berde", "हरा"],
        ["Reaction"] = ["Reaction", "Reaktion", "Reazione", "Reacción", "Reação", "反应", "ปฏิกิริยา", "Reaksyon", "रिएक्शन"],
        ["Vitesse"] = ["Speed", "Geschwindigkeit", "Velocità", "Velocidad", "Velocidade", "速度", "ความเร็ว", "Bilis", "स्पीड"],
        ["Finish"] = ["Finish", "Ziel", "Arrivo", "Meta", "Chegada", "终点", "เส้นชัย", "Finish", "फिनिश"],
        ["A depart"] = ["At start", "Am Start", "Alla partenza", "En salida", "Na partida", "待发车", "ที่จุดปล่อยตัว", "Sa start", "स्टार्ट पर"],
        ["Chronometres..."] = ["Chronometers...", "Chronometer...", "Cronometri...", "Cronometros...", "Cronometros...", "计时器...", "เครื่องจับเวลา...", "Chronometers...", "क्रोनोमीटर..."],
        ["Imprimantes..."] = ["Printers...", "Drucker...", "Stampanti...", "Impresoras...", "Impressoras...", "打印机...", "เครื่องพิมพ์...", "Printers...", "प्रिंटर..."],
        ["Mapping canaux..."] = ["Channel mapping...", "Kanalzuordnung...", "Mappatura canali...", "Mapeo de canales...", "Mapeamento de canais...", "通道映射...", "แมปช่องสัญญาณ...", "Channel mapping...", "चैनल मैपिंग..."],
        ["Live Internet et Secretariat..."] = ["Live Internet and Secretariat...", "Live Internet und Sekretariat...", "Live Internet e segreteria...", "Live Internet y secretaria...", "Live Internet e secretariado...", "实时网络和秘书处...", "Live Internet และเลขานุการ...", "Live Internet at Secretariat...", "लाइव इंटरनेट और सचिवालय..."],
        ["Panneaux d'affichage..."] = ["Display panels...", "Anzeigetafeln...", "Pannelli display...", "Paneles de visualizacion...", "Paineis de visualizacao...", "显示屏...", "แผงแสดงผล...", "Display panels...", "डिस्प्ले पैनल..."],
        ["Chronometres"] = ["Chronometers", "Chronometer", "Cronometri", "Cronometros", "Cronometros", "计时器", "เครื่องจับเวลา", "Chronometers", "क्रोनोमीटर"],
        ["Imprimantes"] = ["Printers", "Drucker", "Stampanti", "Impresoras", "Impressoras", "打印机", "เครื่องพิมพ์", "Printers", "प्रिंटर"],
        ["Mapping canaux"] = ["Channel mapping", "Kanalzuordnung", "Mappatura canali", "Mapeo de canales", "Mapeamento de canais", "通道映射", "แมปช่องสัญญาณ", "Channel mapping", "चैनल मैपिंग"],
        ["Live Internet et Secretariat"] = ["Live Internet and Secretariat", "Live Internet und Sekretariat", "Live Internet e segreteria", "Live Internet y secretaria", "Live Internet e secretariado", "实时网络和秘书处", "Live Internet และเลขานุการ", "Live Internet at Secretariat", "लाइव इंटरनेट और सचिवालय"],
        ["Panneaux d'affichage"] = ["Display panels", "Anzeigetafeln", "Pannelli display", "Paneles de visualizacion", "Paineis de visualizacao", "显示屏", "แผงแสดงผล", "Display panels", "डिस्प्ले पैनल"],
        ["Chronometres ALGE Timy"] = ["ALGE Timy chronometers", "ALGE Timy Chronometer", "Cronometri ALGE Timy", "Cronometros ALGE Timy", "Cronometros ALGE Timy", "ALGE Timy 计时器", "เครื่องจับเวลา ALGE Timy", "ALGE Timy chronometers", "ALGE Timy क्रोनोमीटर"],
        ["Imprimantes tickets IP ESC/POS 80 mm"] = ["IP ESC/POS 80 mm ticket printers", "IP ESC/POS 80-mm-Belegdrucker", "Stampanti ticket IP ESC/POS 80 mm", "Impresoras tickets IP ESC/POS 80 mm", "Impressoras tickets IP ESC/POS 80 mm", "IP ESC/POS 80 mm 票据打印机", "เครื่องพิมพ์ใบเสร็จ IP ESC/POS 80 mm", "IP ESC/POS 80 mm ticket printers", "IP ESC/POS 80 mm टिकट प्रिंटर"],
        ["Sortie Timy"] = ["Timy output", "Timy-Ausgabe", "Uscita Timy", "Salida Timy", "Saida Timy", "Timy 输出", "เอาต์พุต Timy", "Timy output", "Timy आउटपुट"],
        ["Quand cette option est active, RUN VALID renvoie le resume du run vers les Timy connectes."] = ["When this option is active, RUN VALID sends the run summary back to connected Timy devices.", "Wenn diese Option aktiv ist, sendet RUN VALID die Run-Zusammenfassung an die verbundenen Timy-Geraete.", "Quando questa opzione e attiva, RUN VALID invia il riepilogo del run ai Timy collegati.", "Cuando esta opcion esta activa, RUN VALID envia el resumen del run a los Timy conectados.", "Quando esta opcao esta ativa, RUN VALID envia o resumo do run para os Timy ligados.", "启用此选项时，RUN VALID 会把本轮摘要发送回已连接的 Timy。", "เมื่อเปิดตัวเลือกนี้ RUN VALID จะส่งสรุปรันกลับไปยัง Timy ที่เชื่อมต่อ", "Kapag active ang option na ito, ipinapadala ng RUN VALID ang run summary sa nakakonektang Timy devices.", "यह विकल्प सक्रिय होने पर RUN VALID रन सारांश जुड़े Timy उपकरणों को भेजता है।"],
        ["Connexion"] = ["Connection", "Verbindung", "Connessione", "Conexion", "Ligacao", "连接", "การเชื่อมต่อ", "Connection", "कनेक्शन"],
        ["Live timing / multiposte"] = ["Live timing / multi-station", "Live Timing / Mehrplatz", "Live timing / multi-postazione", "Cronometraje live / multipuesto", "Cronometragem live / multi-posto", "实时计时 / 多工位", "Live timing / หลายเครื่อง", "Live timing / multi-station", "लाइव टाइमिंग / मल्टी-स्टेशन"],
        ["Panneau d'affichage TAG HEUER THCOM08"] = ["TAG HEUER THCOM08 display panel", "TAG HEUER THCOM08 Anzeigetafel", "Pannello display TAG HEUER THCOM08", "Panel TAG HEUER THCOM08", "Painel TAG HEUER THCOM08", "TAG HEUER THCOM08 显示屏", "แผงแสดงผล TAG HEUER THCOM08", "TAG HEUER THCOM08 display panel", "TAG HEUER THCOM08 डिस्प्ले पैनल"],
        ["Theme interface"] = ["Interface theme", "Oberflaechen-Theme", "Tema interfaccia", "Tema de interfaz", "Tema da interface", "界面主题", "ธีมอินเทอร์เฟซ", "Interface theme", "इंटरफेस थीम"],
        ["Sauvegarder"] = ["Save", "Speichern", "Salva", "Guardar", "Guardar", "保存", "บันทึก", "I-save", "सेव करें"],
        ["Parametres sauvegardes."] = ["Settings saved.", "Einstellungen gespeichert.", "Impostazioni salvate.", "Ajustes guardados.", "Definicoes guardadas.", "设置已保存。", "บันทึกการตั้งค่าแล้ว", "Na-save ang settings.", "सेटिंग्स सेव हुईं।"],
        ["Les parametres sont verrouilles tant que la licence n'est pas active."] = ["Settings are locked until the licence is active.", "Einstellungen sind gesperrt, bis die Lizenz aktiv ist.", "Le impostazioni sono bloccate finche la licenza non e attiva.", "Los ajustes estan bloqueados hasta que la licencia este activa.", "As definicoes ficam bloqueadas ate a licenca estar ativa.", "许可证激活前设置被锁定。", "การตั้งค่าถูกล็อกจนกว่าใบอนุญาตจะเปิดใช้งาน", "Naka-lock ang settings hangga't hindi active ang licence.", "लाइसेंस सक्रिय होने तक सेटिंग्स लॉक हैं।"],
        ["Parametres chronometrage"] = ["Timing settings", "Zeitnahme-Einstellungen", "Impostazioni cronometraggio", "Ajustes de cronometraje", "Definições de cronometragem", "计时设置", "ตั้งค่าจับเวลา", "Timing settings", "टाइमिंग सेटिंग्स"],
        ["Edition des resultats..."] = ["Results layout...", "Ergebnislayout...", "Layout risultati...", "Edicion de resultados...", "Edicao dos resultados...", "成绩版式...", "ตั้งค่ารายงานผล...", "Layout ng resulta...", "परिणाम लेआउट..."],
        ["Edition des resultats PDF"] = ["PDF results layout", "PDF-Ergebnislayout", "Layout risultati PDF", "Edicion PDF de resultados", "Layout PDF dos resultados", "PDF 成绩版式", "ตั้งค่าผลลัพธ์ PDF", "PDF results layout", "PDF परिणाम लेआउट"],
        ["Modele PDF des resultats"] = ["Results PDF template", "PDF-Vorlage fuer Ergebnisse", "Modello PDF risultati", "Plantilla PDF de resultados", "Modelo PDF dos resultados", "成绩 PDF 模板", "แม่แบบ PDF ผลลัพธ์", "PDF template ng resulta", "परिणाम PDF टेम्पलेट"],
        ["Les colonnes viennent des resultats Drag Racing disponibles: numero, concurrent, vehicule, categorie, reaction, intermediaires, vitesse, elapsed time, statut et runs."] = ["Columns come from available Drag Racing results: number, competitor, vehicle, category, reaction, splits, speed, elapsed time, status and runs.", "Die Spalten stammen aus den verfuegbaren Drag-Racing-Ergebnissen: Nummer, Teilnehmer, Fahrzeug, Kategorie, Reaktion, Zwischenzeiten, Geschwindigkeit, ET, Status und Runs.", "Le colonne provengono dai risultati Drag Racing disponibili: numero, concorrente, veicolo, categoria, reazione, intermedi, velocita, elapsed time, stato e run.", "Las columnas vienen de los resultados Drag Racing disponibles: numero, participante, vehiculo, categoria, reaccion, parciales, velocidad, elapsed time, estado y runs.", "As colunas vem dos resultados Drag Racing disponiveis: numero, concorrente, veiculo, categoria, reacao, parciais, velocidade, elapsed time, estado e runs.", "列来自可用的直线加速赛成绩：号码、选手、车辆、类别、反应、分段、速度、用时、状态和轮次。", "คอลัมน์มาจากผล Drag Racing ที่มี: หมายเลข ผู้แข่งขัน รถ หมวดหมู่ ปฏิกิริยา ช่วงเวลา ความเร็ว elapsed time สถานะ และรัน", "Ang columns ay mula sa available na Drag Racing results: number, competitor, vehicle, category, reaction, splits, speed, elapsed time, status at runs.", "कॉलम उपलब्ध ड्रैग रेसिंग परिणामों से आते हैं: नंबर, प्रतियोगी, वाहन, श्रेणी, रिएक्शन, स्प्लिट, स्पीड, elapsed time, स्टेटस और रन।"],
        ["Image d'en-tete de page"] = ["Page header image", "Kopfzeilenbild", "Immagine intestazione pagina", "Imagen de encabezado", "Imagem de cabecalho", "页眉图片", "รูปภาพหัวกระดาษ", "Larawan sa header", "पेज हेडर इमेज"],
        ["Image de pied de page"] = ["Page footer image", "Fusszeilenbild", "Immagine pie pagina", "Imagen de pie de pagina", "Imagem de rodape", "页脚图片", "รูปภาพท้ายกระดาษ", "Larawan sa footer", "पेज फुटर इमेज"],
        ["Afficher l'image"] = ["Show image", "Bild anzeigen", "Mostra immagine", "Mostrar imagen", "Mostrar imagem", "显示图片", "แสดงรูปภาพ", "Ipakita ang larawan", "इमेज दिखाएं"],
        ["Selectionner"] = ["Select", "Auswaehlen", "Seleziona", "Seleccionar", "Selecionar", "选择", "เลือก", "Piliin", "चुनें"],
        ["Supprimer"] = ["Remove", "Entfernen", "Rimuovi", "Eliminar", "Remover", "移除", "ลบ", "Alisin", "हटाएं"],
        ["Hauteur cm"] = ["Height cm", "Hoehe cm", "Altezza cm", "Altura cm", "Altura cm", "高度 cm", "ความสูง cm", "Taas cm", "ऊंचाई cm"],
        ["Texte personnalise"] = ["Custom text", "Benutzertext", "Testo personalizzato", "Texto personalizado", "Texto personalizado", "自定义文本", "ข้อความกำหนดเอง", "Custom text", "कस्टम टेक्स्ट"],
        ["Afficher le texte personnalise"] = ["Show custom text", "Benutzertext anzeigen", "Mostra testo personalizzato", "Mostrar texto personalizado", "Mostrar texto personalizado", "显示自定义文本", "แสดงข้อความกำหนดเอง", "Ipakita ang custom text", "कस्टम टेक्स्ट दिखाएं"],
        ["Colonnes du tableau principal"] = ["Main table columns", "Spalten der Haupttabelle", "Colonne tabella principale", "Columnas de la tabla principal", "Colunas da tabela principal", "主表列", "คอลัมน์ตารางหลัก", "Columns ng main table", "मुख्य तालिका कॉलम"],
        ["Version allegee"] = ["Essential version", "Kurzversion", "Versione ridotta", "Version ligera", "Versao simplificada", "精简版", "เวอร์ชันย่อ", "Essential version", "संक्षिप्त संस्करण"],
        ["Tout selectionner"] = ["Select all", "Alles auswaehlen", "Seleziona tutto", "Seleccionar todo", "Selecionar tudo", "全选", "เลือกทั้งหมด", "Piliin lahat", "सब चुनें"],
        ["Modele PDF des resultats enregistre."] = ["Results PDF template saved.", "PDF-Ergebnisvorlage gespeichert.", "Modello PDF risultati salvato.", "Plantilla PDF de resultados guardada.", "Modelo PDF dos resultados guardado.", "成绩 PDF 模板已保存。", "บันทึกแม่แบบ PDF ผลลัพธ์แล้ว", "Na-save ang PDF template ng resulta.", "परिणाम PDF टेम्पलेट सेव हुआ।"],
        ["Edition des resultats"] = ["Results layout", "Ergebnislayout", "Layout risultati", "Edicion de resultados", "Edicao dos resultados", "成绩版式", "ตั้งค่ารายงานผล", "Layout ng resulta", "परिणाम लेआउट"],
        ["Selectionnez au moins une colonne."] = ["Select at least one column.", "Waehlen Sie mindestens eine Spalte.", "Seleziona almeno una colonna.", "Seleccione al menos una columna.", "Selecione pelo menos uma coluna.", "请至少选择一列。", "เลือกอย่างน้อยหนึ่งคอลัมน์", "Pumili ng kahit isang column.", "कम से कम एक कॉलम चुनें।"],
        ["Choisir une image"] = ["Choose an image", "Bild auswaehlen", "Scegli un'immagine", "Elegir una imagen", "Escolher uma imagem", "选择图片", "เลือกรูปภาพ", "Pumili ng larawan", "इमेज चुनें"],
        ["Connecteurs"] = ["Connectors", "Anschlüsse", "Connettori", "Conectores", "Conectores", "连接器", "การเชื่อมต่อ", "Connectors", "कनेक्टर"],
        ["Actualiser ports"] = ["Refresh ports", "Ports aktualisieren", "Aggiorna porte", "Actualizar puertos", "Atualizar portas", "刷新端口", "รีเฟรชพอร์ต", "I-refresh ang ports", "पोर्ट रीफ्रेश करें"],
        ["Search for Timy"] = ["Search for Timy", "Timy suchen", "Cerca Timy", "Buscar Timy", "Procurar Timy", "搜索 Timy", "ค้นหา Timy", "Hanapin ang Timy", "Timy खोजें"],
        ["Test Timy 1"] = ["Test Timy 1", "Timy 1 testen", "Test Timy 1", "Probar Timy 1", "Testar Timy 1", "测试 Timy 1", "ทดสอบ Timy 1", "Test Timy 1", "Timy 1 टेस्ट"],
        ["Test Timy 2"] = ["Test Timy 2", "Timy 2 testen", "Test Timy 2", "Probar Timy 2", "Testar Timy 2", "测试 Timy 2", "ทดสอบ Timy 2", "Test Timy 2", "Timy 2 टेस्ट"],
        ["Test MT1"] = ["Test MT1", "MT1 testen", "Test MT1", "Probar MT1", "Testar MT1", "测试 MT1", "ทดสอบ MT1", "Test MT1", "MT1 टेस्ट"],
        ["Effacer"] = ["Clear", "Leeren", "Cancella", "Borrar", "Limpar", "清除", "ล้าง", "Burahin", "साफ करें"],
        ["Appuyez sur le bouton de test du Timy/MT1. Les trames recues s'affichent ici en direct."] = ["Press the Timy/MT1 test button. Received frames appear here live.", "Druecken Sie die Timy/MT1-Testtaste. Empfangene Frames erscheinen hier live.", "Premi il pulsante di test Timy/MT1. Le trame ricevute appaiono qui in diretta.", "Pulse el boton de prueba Timy/MT1. Las tramas recibidas aparecen aqui en directo.", "Prima o botao de teste Timy/MT1. As tramas recebidas aparecem aqui em direto.", "按 Timy/MT1 测试按钮。收到的帧会实时显示在这里。", "กดปุ่มทดสอบ Timy/MT1 เฟรมที่ได้รับจะแสดงสดที่นี่", "Pindutin ang Timy/MT1 test button. Lalabas dito nang live ang natanggap na frames.", "Timy/MT1 टेस्ट बटन दबाएं। प्राप्त फ्रेम यहां लाइव दिखेंगे।"],
        ["Port Timy 1"] = ["Timy 1 port", "Timy 1 Port", "Porta Timy 1", "Puerto Timy 1", "Porta Timy 1", "Timy 1 端口", "พอร์ต Timy 1", "Port Timy 1", "Timy 1 पोर्ट"],
        ["Port Timy 2"] = ["Timy 2 port", "Timy 2 Port", "Porta Timy 2", "Puerto Timy 2", "Porta Timy 2", "Timy 2 端口", "พอร์ต Timy 2", "Port Timy 2", "Timy 2 पोर्ट"],
        ["Port MT1 COM"] = ["MT1 COM port", "MT1 COM-Port", "Porta MT1 COM", "Puerto MT1 COM", "Porta MT1 COM", "MT1 COM 端口", "พอร์ต MT1 COM", "Port MT1 COM", "MT1 COM पोर्ट"],
        ["Port panneau"] = ["Display port", "Anzeige-Port", "Porta display", "Puerto panel", "Porta painel", "显示屏端口", "พอร์ตจอแสดงผล", "Display port", "डिस्प्ले पोर्ट"],
        ["Attribuer a Timy 1"] = ["Assign to Timy 1", "Timy 1 zuweisen", "Assegna a Timy 1", "Asignar a Timy 1", "Atribuir ao Timy 1", "分配给 Timy 1", "กำหนดให้ Timy 1", "Italaga sa Timy 1", "Timy 1 को दें"],
        ["Attribuer a Timy 2"] = ["Assign to Timy 2", "Timy 2 zuweisen", "Assegna a Timy 2", "Asignar a Timy 2", "Atribuir ao Timy 2", "分配给 Timy 2", "กำหนดให้ Timy 2", "Italaga sa Timy 2", "Timy 2 को दें"],
        ["Peripherique"] = ["Device", "Gerät", "Periferica", "Dispositivo", "Dispositivo", "设备", "อุปกรณ์", "Device", "डिवाइस"],
        ["Etat"] = ["Status", "Status", "Stato", "Estado", "Estado", "状态", "สถานะ", "Status", "स्थिति"],
        ["Identifiant Windows"] = ["Windows ID", "Windows-ID", "ID Windows", "ID de Windows", "ID Windows", "Windows 标识", "Windows ID", "Windows ID", "Windows ID"],
        ["Connecter"] = ["Connect", "Verbinden", "Connetti", "Conectar", "Ligar", "连接", "เชื่อมต่อ", "Kumonekta", "कनेक्ट"],
        ["Deconnecter"] = ["Disconnect", "Trennen", "Disconnetti", "Desconectar", "Desligar", "断开", "ตัดการเชื่อมต่อ", "Idiskonekta", "डिस्कनेक्ट"],
        ["Ouvrir panneau"] = ["Open display", "Anzeige öffnen", "Apri pannello", "Abrir panel", "Abrir painel", "打开显示屏", "เปิดจอแสดงผล", "Buksan display", "डिस्प्ले खोलें"],
        ["Fermer panneau"] = ["Close display", "Anzeige schließen", "Chiudi pannello", "Cerrar panel", "Fechar painel", "关闭显示屏", "ปิดจอแสดงผล", "Isara display", "डिस्प्ले बंद करें"],
        ["TEST LIGNES"] = ["TEST LINES", "ZEILEN TESTEN", "TEST LINEE", "PROBAR LINEAS", "TESTAR LINHAS", "测试线路", "ทดสอบบรรทัด", "TEST LINES", "लाइन टेस्ट"],
        ["STOP TEST"] = ["STOP TEST", "TEST STOPPEN", "STOP TEST", "DETENER PRUEBA", "PARAR TESTE", "停止测试", "หยุดทดสอบ", "STOP TEST", "टेस्ट रोकें"],
        ["9600 bauds, 8N1. Trame: STX + ligne + luminosite + 8 caracteres + LF."] = ["9600 baud, 8N1. Frame: STX + line + brightness + 8 characters + LF.", "9600 Baud, 8N1. Rahmen: STX + Zeile + Helligkeit + 8 Zeichen + LF.", "9600 baud, 8N1. Trama: STX + linea + luminosita + 8 caratteri + LF.", "9600 baudios, 8N1. Trama: STX + linea + brillo + 8 caracteres + LF.", "9600 baud, 8N1. Trama: STX + linha + brilho + 8 caracteres + LF.", "9600 波特，8N1。帧：STX + 行号 + 亮度 + 8 个字符 + LF。", "9600 บอด 8N1 เฟรม: STX + บรรทัด + ความสว่าง + 8 ตัวอักษร + LF", "9600 baud, 8N1. Frame: STX + line + brightness + 8 characters + LF.", "9600 बॉड, 8N1। फ्रेम: STX + लाइन + चमक + 8 अक्षर + LF।"],
        ["Canaux"] = ["Channels", "Kanäle", "Canali", "Canales", "Canais", "通道", "ช่องสัญญาณ", "Channels", "चैनल"],
        ["DEPART VERT"] = ["GREEN START", "GRUENER START", "PARTENZA VERDE", "SALIDA VERDE", "PARTIDA VERDE", "绿灯起步", "ไฟเขียวเริ่ม", "GREEN START", "ग्रीन स्टार्ट"],
        ["Defaut Start/Finish"] = ["Default Start/Finish", "Standard Start/Ziel", "Default Start/Finish", "Defecto Start/Finish", "Padrao Start/Finish", "默认 Start/Finish", "ค่าเริ่มต้น Start/Finish", "Default Start/Finish", "डिफ़ॉल्ट Start/Finish"],
        ["Sauvegarder canaux"] = ["Save channels", "Kanäle speichern", "Salva canali", "Guardar canales", "Guardar canais", "保存通道", "บันทึกช่องสัญญาณ", "I-save ang channels", "चैनल सेव करें"],
        ["LANE 1"] = ["LANE 1", "BAHN 1", "CORSIA 1", "PISTA 1", "PISTA 1", "赛道 1", "เลน 1", "LANE 1", "लेन 1"],
        ["LANE 2"] = ["LANE 2", "BAHN 2", "CORSIA 2", "PISTA 2", "PISTA 2", "赛道 2", "เลน 2", "LANE 2", "लेन 2"],
        ["Stage"] = ["Stage", "Stage", "Stage", "Stage", "Stage", "预位", "Stage", "Stage", "स्टेज"],
        ["Arrivee"] = ["Finish", "Ziel", "Arrivo", "Meta", "Chegada", "终点", "เส้นชัย", "Finish", "फिनिश"],
        ["Distance cellules"] = ["Cell distance", "Zellabstand", "Distanza celle", "Distancia células", "Distância células", "光电距离", "ระยะเซลล์", "Cell distance", "सेल दूरी"],
        ["Unite distance"] = ["Distance unit", "Distanzeinheit", "Unità distanza", "Unidad distancia", "Unidade distância", "距离单位", "หน่วยระยะ", "Unit ng layo", "दूरी इकाई"],
        ["Affichage vitesse"] = ["Speed display", "Geschwindigkeitsanzeige", "Visualizzazione velocità", "Visualización velocidad", "Visualização velocidade", "速度显示", "แสดงความเร็ว", "Display ng bilis", "स्पीड डिस्प्ले"],
        ["Logo"] = ["Logo", "Logo", "Logo", "Logo", "Logótipo", "标志", "โลโก้", "Logo", "लोगो"],
        ["Changer affichage"] = ["Change display", "Anzeige ändern", "Cambia display", "Cambiar visualización", "Alterar visualização", "更改显示", "เปลี่ยนการแสดงผล", "Palitan display", "डिस्प्ले बदलें"],
        ["Affichage par defaut"] = ["Default display", "Standardanzeige", "Display predefinito", "Visualización por defecto", "Visualização padrão", "默认显示", "ค่าเริ่มต้น", "Default display", "डिफ़ॉल्ट डिस्प्ले"],
        ["Information affichee"] = ["Displayed information", "Angezeigte Information", "Informazione visualizzata", "Información mostrada", "Informação apresentada", "显示信息", "ข้อมูลที่แสดง", "Impormasyong ipinapakita", "दिखाई गई जानकारी"],
        ["Alignement"] = ["Alignment", "Ausrichtung", "Allineamento", "Alineación", "Alinhamento", "对齐", "การจัดแนว", "Alignment", "संरेखण"],
        ["Ligne"] = ["Line", "Zeile", "Linea", "Línea", "Linha", "行", "บรรทัด", "Linya", "लाइन"],
        ["Importer Excel"] = ["Import Excel", "Excel importieren", "Importa Excel", "Importar Excel", "Importar Excel", "导入 Excel", "นำเข้า Excel", "Mag-import ng Excel", "Excel आयात करें"],
        ["Ajouter ligne"] = ["Add row", "Zeile hinzufügen", "Aggiungi riga", "Añadir fila", "Adicionar linha", "添加行", "เพิ่มแถว", "Magdagdag ng row", "लाइन जोड़ें"],
        ["Generer runs"] = ["Generate runs", "Runs erzeugen", "Genera run", "Generar runs", "Gerar runs", "生成轮次", "สร้างรัน", "Gumawa ng runs", "रन बनाएं"],
        ["Charger run"] = ["Load run", "Run laden", "Carica run", "Cargar run", "Carregar run", "加载轮次", "โหลดรัน", "I-load ang run", "रन लोड करें"],
        ["Generer grille"] = ["Generate bracket", "Eliminationsraster erzeugen", "Genera griglia", "Generar cuadro", "Gerar grelha", "生成淘汰表", "สร้างตารางคัดออก", "Gumawa ng bracket", "ब्रैकेट बनाएं"],
        ["Appliquer resultats"] = ["Apply results", "Ergebnisse anwenden", "Applica risultati", "Aplicar resultados", "Aplicar resultados", "应用成绩", "ใช้ผลลัพธ์", "Ilapat ang resulta", "परिणाम लागू करें"],
        ["Imprimer scratch"] = ["Print scratch", "Scratch drucken", "Stampa scratch", "Imprimir scratch", "Imprimir scratch", "打印总排名", "พิมพ์ scratch", "I-print scratch", "स्क्रैच प्रिंट करें"],
        ["Imprimer categorie"] = ["Print category", "Kategorie drucken", "Stampa categoria", "Imprimir categoría", "Imprimir categoria", "打印类别", "พิมพ์หมวดหมู่", "I-print kategorya", "श्रेणी प्रिंट करें"],
        ["Imprimer seeding"] = ["Print seeding", "Seeding drucken", "Stampa seeding", "Imprimir seeding", "Imprimir seeding", "打印排位", "พิมพ์ seeding", "I-print seeding", "सीडिंग प्रिंट करें"],
        ["Colonnes a imprimer"] = ["Columns to print", "Spalten drucken", "Colonne da stampare", "Columnas a imprimir", "Colunas a imprimir", "打印列", "คอลัมน์ที่จะพิมพ์", "Mga column na ipi-print", "प्रिंट कॉलम"],
        ["Imprimer"] = ["Print", "Drucken", "Stampa", "Imprimir", "Imprimir", "打印", "พิมพ์", "I-print", "प्रिंट"],
        ["Annuler"] = ["Cancel", "Abbrechen", "Annulla", "Cancelar", "Cancelar", "取消", "ยกเลิก", "Kanselahin", "रद्द करें"],
        ["Creer"] = ["Create", "Erstellen", "Crea", "Crear", "Criar", "创建", "สร้าง", "Gumawa", "बनाएं"],
        ["Choisir"] = ["Choose", "Auswählen", "Scegli", "Elegir", "Escolher", "选择", "เลือก", "Piliin", "चुनें"],
        ["Creer un nouvel evenement"] = ["Create new event", "Neues Event erstellen", "Crea nuovo evento", "Crear nuevo evento", "Criar novo evento", "创建新赛事", "สร้างอีเวนต์ใหม่", "Gumawa ng bagong event", "नया इवेंट बनाएं"],
        ["Resultats - scratch et categories"] = ["Results - scratch and categories", "Ergebnisse - Scratch und Kategorien", "Risultati - scratch e categorie", "Resultados - scratch y categorías", "Resultados - scratch e categorias", "成绩 - 总排名和类别", "ผลลัพธ์ - scratch และหมวดหมู่", "Resulta - scratch at kategorya", "परिणाम - स्क्रैच और श्रेणियां"],
        ["Gestion des runs et eliminations"] = ["Runs and eliminations", "Runs und Eliminierungen", "Run ed eliminazioni", "Runs y eliminatorias", "Runs e eliminações", "轮次和淘汰赛", "รันและคัดออก", "Runs at eliminations", "रन और एलिमिनेशन"],
        ["Importer"] = ["Import", "Importieren", "Importa", "Importar", "Importar", "导入", "นำเข้า", "Import", "आयात करें"],
        ["Gauche"] = ["Left", "Links", "Sinistra", "Izquierda", "Esquerda", "左", "ซ้าย", "Kaliwa", "बाएं"],
        ["Centre"] = ["Center", "Center", "Centro", "Centro", "Centro", "Center", "Center", "Center", "केंद्र"],
        ["Droite"] = ["Right", "Rechts", "Destra", "Derecha", "Direita", "右", "ขวา", "Kanan", "दाएं"],
        ["Panneau THCOM08 (TAG Heuer)"] = ["THCOM08 display (TAG Heuer)", "THCOM08-Anzeige (TAG Heuer)", "Display THCOM08 (TAG Heuer)", "Panel THCOM08 (TAG Heuer)", "Painel THCOM08 (TAG Heuer)", "THCOM08 显示屏 (TAG Heuer)", "THCOM08 display (TAG Heuer)", "THCOM08 display (TAG Heuer)", "THCOM08 डिस्प्ले (TAG Heuer)"],
        ["Installer driver ALGE USB"] = ["Install ALGE USB driver", "ALGE USB-Treiber installieren", "Installa driver ALGE USB", "Instalar driver ALGE USB", "Instalar driver ALGE USB", "安装 ALGE USB 驱动", "ติดตั้งไดรเวอร์ ALGE USB", "I-install ang ALGE USB driver", "ALGE USB ड्राइवर इंस्टॉल करें"],
        ["Renvoyer resultats au Timy apres RUN VALID"] = ["Send results back to Timy after RUN VALID", "Ergebnisse nach RUN VALID an Timy senden", "Invia risultati al Timy dopo RUN VALID", "Enviar resultados al Timy tras RUN VALID", "Enviar resultados ao Timy apos RUN VALID", "RUN VALID 后将结果发回 Timy", "ส่งผลลัพธ์กลับไป Timy หลัง RUN VALID", "Ipadala pabalik ang resulta sa Timy pagkatapos ng RUN VALID", "RUN VALID के बाद परिणाम Timy को भेजें"],
        ["Regrouper les impressions sur un seul ticket"] = ["Combine both lanes on one ticket", "Beide Bahnen auf einem Beleg zusammenfassen", "Raggruppa entrambe le corsie su un solo ticket", "Agrupar ambas pistas en un solo ticket", "Agrupar ambas as pistas num unico ticket", "将两条赛道合并到一张票据", "รวมทั้งสองเลนในใบเสร็จเดียว", "Pagsamahin ang dalawang lane sa isang ticket", "दोनों लेन को एक टिकट पर मिलाएं"],
        ["Nombre de copies"] = ["Number of copies", "Anzahl Kopien", "Numero di copie", "Numero de copias", "Numero de copias", "份数", "จำนวนสำเนา", "Bilang ng kopya", "प्रतियों की संख्या"],
        ["Imprime les deux lanes cote a cote sur l'imprimante Lane 1 (ou Lane 2 si elle seule est configuree)."] = ["Prints both lanes side by side on the Lane 1 printer (or Lane 2 if it is the only one configured).", "Druckt beide Bahnen nebeneinander auf Drucker Bahn 1 (oder Bahn 2, wenn nur dieser eingerichtet ist).", "Stampa entrambe le corsie affiancate sulla stampante Lane 1 (o Lane 2 se e l'unica configurata).", "Imprime ambas pistas lado a lado en la impresora Lane 1 (o Lane 2 si es la unica configurada).", "Imprime ambas as pistas lado a lado na impressora Lane 1 (ou Lane 2 se for a unica configurada).", "在赛道 1 打印机上并排打印两条赛道（若仅配置赛道 2，则使用赛道 2）。", "พิมพ์ทั้งสองเลนเคียงกันบนเครื่องพิมพ์ Lane 1 (หรือ Lane 2 หากตั้งค่าไว้เพียงเครื่องเดียว)", "Ini-print ang dalawang lane nang magkatabi sa Lane 1 printer (o Lane 2 kung iyon lang ang naka-configure).", "दोनों लेन को Lane 1 प्रिंटर पर साथ-साथ प्रिंट करता है (या केवल Lane 2 कॉन्फ़िगर होने पर उस पर)।"],
        ["Time.NET Connector"] = ["Time.NET Connector", "Time.NET Connector", "Time.NET Connector", "Time.NET Connector", "Time.NET Connector", "Time.NET Connector", "Time.NET Connector", "Time.NET Connector", "Time.NET Connector"],
        ["Heure du jour"] = ["Time of day", "Tageszeit", "Ora del giorno", "Hora del dia", "Hora do dia", "Time of day", "Time of day", "Time of day", "दिन का समय"],
        ["Pret"] = ["Ready", "Bereit", "Pronto", "Listo", "Pronto", "就绪", "พร้อม", "Handa", "तैयार"],
        ["Enregistrer"] = ["Save", "Speichern", "Salva", "Guardar", "Guardar", "保存", "บันทึก", "I-save", "सेव करें"],
        ["Appliquer"] = ["Apply", "Anwenden", "Applica", "Aplicar", "Aplicar", "应用", "นำไปใช้", "Ilapat", "लागू करें"],
        ["Reclasser / apercu"] = ["Reclassify / preview", "Neu einstufen / Vorschau", "Riclassifica / anteprima", "Reclasificar / vista previa", "Reclassificar / pre-visualizar", "重新分类 / 预览", "จัดประเภทใหม่ / ดูตัวอย่าง", "Reclassify / preview", "पुनर्वर्गीकरण / पूर्वावलोकन"],
        ["Generer series par index"] = ["Generate index series", "Indexserien erzeugen", "Genera serie per indice", "Generar series por indice", "Gerar series por indice", "生成指数组别", "สร้างซีรีส์ตามดัชนี", "Generate index series", "इंडेक्स सीरीज बनाएं"],
        ["Generer grilles scratch"] = ["Generate scratch brackets", "Scratch-Raster erzeugen", "Genera griglie scratch", "Generar cuadros scratch", "Gerar grelhas scratch", "生成总成绩淘汰表", "สร้างสายแข่งจาก scratch", "Generate scratch brackets", "स्क्रैच ब्रैकेट बनाएं"],
        ["Reclassement selon le scratch"] = ["Reclassification by scratch time", "Neueinstufung nach Scratch-Zeit", "Riclassificazione per tempo scratch", "Reclasificacion por tiempo scratch", "Reclassificacao por tempo scratch", "按总成绩重新分类", "จัดประเภทใหม่ตามเวลา scratch", "Reclassification by scratch time", "स्क्रैच समय से पुनर्वर्गीकरण"],
        ["Inclure"] = ["Include", "Aufnehmen", "Includi", "Incluir", "Incluir", "包含", "รวม", "Isama", "शामिल करें"],
        ["Pilote"] = ["Driver", "Fahrer", "Pilota", "Piloto", "Piloto", "车手", "นักขับ", "Driver", "ड्राइवर"],
        ["Licence"] = ["Licence", "Lizenz", "Licenza", "Licencia", "Licenca", "执照", "ใบอนุญาต", "Licence", "लाइसेंस"],
        ["Type de licence"] = ["Licence type", "Lizenztyp", "Tipo licenza", "Tipo de licencia", "Tipo de licenca", "执照类型", "ประเภทใบอนุญาต", "Licence type", "लाइसेंस प्रकार"],
        ["Categorie inscription"] = ["Entry category", "Meldekategorie", "Categoria iscrizione", "Categoria de inscripcion", "Categoria de inscricao", "报名类别", "หมวดหมู่สมัคร", "Entry category", "प्रवेश श्रेणी"],
        ["Categorie series"] = ["Race category", "Rennkategorie", "Categoria gara", "Categoria de carrera", "Categoria de corrida", "比赛类别", "หมวดหมู่การแข่งขัน", "Race category", "रेस श्रेणी"],
        ["Electrique"] = ["Electric", "Elektrisch", "Elettrico", "Electrico", "Eletrico", "电动", "ไฟฟ้า", "Electric", "इलेक्ट्रिक"],
        ["Meilleur ET"] = ["Best ET", "Beste ET", "Miglior ET", "Mejor ET", "Melhor ET", "最佳 ET", "ET ที่ดีที่สุด", "Best ET", "सर्वश्रेष्ठ ET"],
        ["Index"] = ["Index", "Index", "Indice", "Indice", "Indice", "指数", "ดัชนี", "Index", "इंडेक्स"],
        ["Controle / avertissement"] = ["Check / warning", "Pruefung / Warnung", "Controllo / avviso", "Control / aviso", "Controlo / aviso", "检查 / 警告", "ตรวจสอบ / คำเตือน", "Check / warning", "जांच / चेतावनी"],
        ["Ordre faute"] = ["Fault order", "Fehlerreihenfolge", "Ordine infrazione", "Orden de infraccion", "Ordem da infracao", "犯规顺序", "ลำดับความผิด", "Fault order", "गलती क्रम"]
    };

    /// <summary>
    /// Starts as French, which means no translation, until Load or Save changes it. Only those two
    /// methods assign it, and both accept only codes listed in Languages. T and Current therefore
    /// always see a known code.
    /// </summary>
    public static string CurrentCode { get; private set; } = "fr";

    /// <summary>
    /// Resolves the code to its language entry, scanning the array on each read. The Languages[0]
    /// fallback yields French if nothing matches, a case the checks in Load and Save keep from
    /// arising.
    /// </summary>
    public static AppLanguage Current =>
        Languages.FirstOrDefault(l => l.Code == CurrentCode) ?? Languages[0];

    /// <summary>
    /// Restores the saved code from the per-user file. If the file is missing or holds an unknown
    /// code, CurrentCode keeps its present value, which is French on a fresh start. Exceptions from
    /// reading the file are not caught here and reach the caller.
    /// </summary>
    public static void Load()
    {
        // LanguagePath is rebuilt on each access, so it is read once and the same path is used for
        // both the existence check and the read.
        var path = LanguagePath;
        // A missing file is the normal first-run case and leaves the default in place.
        if (File.Exists(path))
        {
            // Trim removes a trailing line break or spaces, so a file containing "de" followed by
            // a newline still matches. Case is not normalised, so "DE" is rejected.
            var code = File.ReadAllText(path).Trim();
            // Only a code present in Languages is accepted; anything else leaves the language as
            // it was.
            if (Languages.Any(l => l.Code == code))
                CurrentCode = code;
        }
    }

    /// <summary>
    /// Persists a language code and makes it current. Every code written here is one that Load will
    /// later accept.
    /// </summary>
    public static void Save(string code)
    {
        // An unknown code is stored as French rather than rejected. For example, Save("xx") writes
        // "fr" and switches the interface back to French.
        if (!Languages.Any(l => l.Code == code))
            code = "fr";
        // The folders under the application-data directory may not exist on first run.
        // CreateDirectory builds the whole chain and does nothing when it already exists.
        // GetDirectoryName cannot return null here because the combined path always has parent
        // folders, hence the null-forgiving operator.
        Directory.CreateDirectory(Path.GetDirectoryName(LanguagePath)!);
        // WriteAllText replaces any previous content. The write happens before CurrentCode
        // changes, so if it throws, the in-memory language stays as it was and still matches the
        // file.
        File.WriteAllText(LanguagePath, code);
        // Forms already on screen keep their old text until Apply is run on them again.
        CurrentCode = code;
    }

    /// <summary>
    /// True whenever the file exists, even if Load rejected its content. ChooseLanguageIfNeeded
    /// depends on this, so a file with an invalid code still suppresses the selection dialog and
    /// leaves the language in French.
    /// </summary>
    public static bool HasSavedLanguage => File.Exists(LanguagePath);

    /// <summary>
    /// The path sits under the roaming application-data folder of the current Windows account, so
    /// each user has a separate language choice.
    /// </summary>
    private static string LanguagePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Peldevik",
        "DragRacingLocal",
        "language.txt");

    /// <summary>
    /// Returns the display text for a source string in the current language. Each call does a fresh
    /// exact lookup, and nothing is cached.
    /// </summary>
    public static string T(string text)
    {
        // French is the source language, so the text is returned as is. Null, empty and whitespace
        // strings also pass through unchanged, and a null comes back as null.
        if (CurrentCode == "fr" || string.IsNullOrWhiteSpace(text))
            return text;
        // The index is the language's position once French is removed, which is also its column in
        // Translations. Tracing "de": it sits at Languages[2], becomes position 1 after Skip(1),
        // and T("Fichier") then returns values[1], "Datei". Skip and ToArray build a new array on
        // each call.
        var index = Array.FindIndex(Languages.Skip(1).ToArray(), l => l.Code == CurrentCode);
        // Three cases return the source text unchanged: a code not found, text with no entry in
        // the table, or an empty row. Untranslated strings therefore appear in French instead of
        // failing.
        if (index < 0 || !Translations.TryGetValue(text, out var values) || values.Length == 0)
            return text;
        // If a row is shorter than the language's position, or its cell is blank or whitespace,
        // English at column 0 is used instead. For example, a two-value row looked up in Hindi at
        // position 8 fails the length test and returns values[0].
        return index < values.Length && !string.IsNullOrWhiteSpace(values[index])
            ? values[index]
            : values[0];
    }

    /// <summary>
    /// Translates a control and its whole subtree in place. It can be called again, for example
    /// after a language switch, because it always translates from the stored source and never from
    /// whatever is currently shown.
    /// </summary>
    public static void Apply(Control root)
    {
        // Text-entry controls are skipped because their Text holds user data such as names or
        // numbers, which translating would overwrite. ComboBox items are not translated either.
        // Children of skipped controls are still visited by the loop below.
        if (root is not TextBoxBase and not ComboBox and not NumericUpDown)
        {
            // On the first pass Tag holds no marker, so the current Text, the designer's French,
            // becomes the source. Later passes find "i18n:" plus that source in Tag, and
            // stored[5..] strips the five-character prefix. Without this, a German pass after
            // English would look up "Results" instead of "Resultats", find no key and leave the
            // label in English.
            var source = root.Tag as string is { } stored && stored.StartsWith("i18n:", StringComparison.Ordinal)
                ? stored[5..]
                : root.Text ?? string.Empty;
            // Tag is taken over for this bookkeeping. Any other string or object a translated
            // control kept in Tag is replaced, so Tag cannot carry other data on these controls.
            root.Tag = "i18n:" + source;
            // Once tagged, the source is fixed. If other code later sets this control's Text to a
            // new value, the next Apply overwrites it with T of the stored source. Dynamic text
            // therefore has to be set after Apply, or passed through T directly.
            root.Text = T(source);
        }
        // Recursion reaches nested panels, group boxes and tab pages to any depth. Menus and grid
        // columns are not in Controls, so they are handled below.
        foreach (Control child in root.Controls)
            Apply(child);
        // Menu items are ToolStripItems rather than child controls, so the loop above never
        // reaches them. Only a MenuStrip matches this test; another ToolStrip or a StatusStrip
        // does not.
        if (root is MenuStrip menu)
            ApplyMenu(menu.Items);
        // Column headers are not controls either. The same tag scheme runs on each column's own
        // Tag, so headers survive repeated passes just as labels do. Cell values are not touched.
        if (root is DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // A null HeaderText becomes an empty source, which T returns unchanged, and the
                // column is still tagged.
                var source = column.Tag as string is { } stored && stored.StartsWith("i18n:", StringComparison.Ordinal)
                    ? stored[5..]
                    : column.HeaderText ?? string.Empty;
                // As with controls, any earlier value in the column's Tag is replaced by the
                // marked source text.
                column.Tag = "i18n:" + source;
                column.HeaderText = T(source);
            }
        }
    }

    /// <summary>
    /// Translates one menu level and, recursively, every submenu under it. It uses the same "i18n:"
    /// tag scheme as Apply, so it can be rerun after a language change.
    /// </summary>
    public static void ApplyMenu(ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            // Separators and other items with empty text are tagged too, and T returns their empty
            // text unchanged. If Tag is cleared between passes, the next pass takes the already
            // translated Text as its source. It finds no key for that text and leaves it in the
            // old language.
            var source = item.Tag as string is { } stored && stored.StartsWith("i18n:", StringComparison.Ordinal)
                ? stored[5..]
                : item.Text ?? string.Empty;
            item.Tag = "i18n:" + source;
            // Only Text is replaced. Shortcut display strings and tooltips are separate properties
            // and keep their values.
            item.Text = T(source);
            // Only ToolStripMenuItem is recursed into. Other drop-down item types are translated,
            // but their children are not visited.
            if (item is ToolStripMenuItem menu)
                ApplyMenu(menu.DropDownItems);
        }
    }

    /// <summary>
    /// Startup step for the language: applies a saved choice, and asks the user only when no
    /// language file exists yet.
    /// </summary>
    public static void ChooseLanguageIfNeeded()
    {
        // Load runs first, so a saved code takes effect even though the method then returns early.
        Load();
        // The file's existence decides here, not whether Load accepted its content.
        if (HasSavedLanguage)
            return;
        // The using declaration disposes the dialog when the method returns. This method reads no
        // result from the dialog and does not call Save itself.
        using var form = new LanguageSelectionForm();
        // ShowDialog blocks until the form closes, so the caller continues with whatever language
        // is current at that point.
        form.ShowDialog();
    }
}
