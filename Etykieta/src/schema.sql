-- Schemat bazy Etykieta (MariaDB): tabele i kolumny używane przez MySqlDatabaseService i MySqlEventLogger.

CREATE TABLE IF NOT EXISTS WersjaBazy (
  Numer VARCHAR(64) NOT NULL
);

CREATE TABLE IF NOT EXISTS ustawienia (
  Layout_pomoc LONGTEXT
);

CREATE TABLE IF NOT EXISTS klient (
  id INT AUTO_INCREMENT PRIMARY KEY,
  numer_klienta INT NOT NULL,
  zestaw_etykieta INT NOT NULL,
  nazwa VARCHAR(255),
  Uwagi TEXT,
  Utworzono DATETIME DEFAULT CURRENT_TIMESTAMP,
  Zmodyfikowano DATETIME NULL
);

CREATE TABLE IF NOT EXISTS zestaw_etykieta (
  id INT AUTO_INCREMENT PRIMARY KEY,
  nazwa VARCHAR(255),
  Ustawienia LONGTEXT,
  Ustawienia_e LONGTEXT,
  zpl_code LONGTEXT,
  Images_1 LONGTEXT,
  Images_2 LONGTEXT,
  Images_3 LONGTEXT,
  Images_4 LONGTEXT,
  Images_5 LONGTEXT,
  Images_6 LONGTEXT,
  Images_7 LONGTEXT,
  Images_8 LONGTEXT,
  Images_9 LONGTEXT,
  Images_10 LONGTEXT,
  Images_11 LONGTEXT,
  Uwagi TEXT,
  Utworzono DATETIME
);

CREATE TABLE IF NOT EXISTS zestawy_danych (
  id INT AUTO_INCREMENT PRIMARY KEY,
  numer_klienta INT NOT NULL,
  PLU VARCHAR(64),
  kod VARCHAR(255),
  nazwa VARCHAR(255),
  zestaw_etykieta INT NOT NULL,
  txt_1 TEXT,
  txt_2 TEXT,
  txt_3 TEXT,
  txt_4 TEXT,
  txt_5 TEXT,
  txt_6 TEXT,
  txt_7 TEXT,
  txt_8 TEXT,
  txt_9 TEXT,
  txt_10 TEXT,
  txt_11 TEXT,
  txt_12 TEXT,
  txt_13 TEXT,
  txt_14 TEXT,
  txt_15 TEXT,
  txt_1_poz VARCHAR(255),
  data_do INT NOT NULL DEFAULT 0, -- liczba dni
  do_druku TINYINT NOT NULL DEFAULT 1,
  utworzono DATETIME NOT NULL,
  modyfikowano DATETIME NULL
);

CREATE TABLE IF NOT EXISTS label_presets (
  id INT AUTO_INCREMENT PRIMARY KEY,
  nazwa VARCHAR(255) NOT NULL,
  szerokosc_mm INT NOT NULL,
  wysokosc_mm INT NOT NULL,
  dpi INT NOT NULL,
  predkosc_ips INT NOT NULL,
  is_active TINYINT NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS app_event_log (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  ts DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  level VARCHAR(16) NOT NULL,
  source VARCHAR(64) NOT NULL,
  event_name VARCHAR(128) NOT NULL,
  message TEXT,
  details_json LONGTEXT,
  user_name VARCHAR(128),
  machine_name VARCHAR(128),
  app_version VARCHAR(64),
  client_id INT,
  dataset_id INT,
  label_tmpl_id INT,
  request_id VARCHAR(64),
  elapsed_ms INT,
  success TINYINT,
  error_code VARCHAR(128)
);
