-- The tables, columns and function of the ERP database that BilderConnector and brideTor use.
CREATE SCHEMA IF NOT EXISTS std;
CREATE SCHEMA IF NOT EXISTS bic;
CREATE SCHEMA IF NOT EXISTS y42;

CREATE OR REPLACE FUNCTION y42.utc_now() RETURNS timestamp
    LANGUAGE sql STABLE AS $$ SELECT now() AT TIME ZONE 'utc' $$;

CREATE TABLE IF NOT EXISTS std.lieferanten (
    id bigserial PRIMARY KEY,
    name text,
    kennung text,
    import_kennung text
);

CREATE TABLE IF NOT EXISTS std.artikel (
    id bigserial PRIMARY KEY,
    gtin text,
    hauptlieferant_id bigint REFERENCES std.lieferanten (id),
    import_kennung text
);

CREATE TABLE IF NOT EXISTS std.artikel_lieferanten_r (
    id_artikel bigint NOT NULL REFERENCES std.artikel (id),
    id_lieferant bigint NOT NULL REFERENCES std.lieferanten (id),
    artikelnummer_lieferant text,
    PRIMARY KEY (id_artikel, id_lieferant)
);

CREATE TABLE IF NOT EXISTS std.marken (
    id bigserial PRIMARY KEY,
    name text,
    import_kennung text
);

CREATE TABLE IF NOT EXISTS bic.quellen (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    lieferant bigint NOT NULL,
    verbindungsmethode varchar(10),
    url varchar(500),
    selektor varchar(100),
    attribut varchar(50),
    serveradresse varchar(100),
    port integer NOT NULL DEFAULT 0,
    ordner varchar(1000),
    aktiv integer NOT NULL DEFAULT 1,
    import_interval integer NOT NULL DEFAULT 5,
    naechster_import timestamp,
    import_interval_ohne_bild integer NOT NULL DEFAULT 1,
    naechster_import_ohne_bild timestamp,
    import_unterbrechung integer NOT NULL DEFAULT 0,
    bilder_struktur integer NOT NULL DEFAULT 0,
    id_computer integer
);

CREATE TABLE IF NOT EXISTS bic.bilder (
    id bigserial PRIMARY KEY,
    quelle_id bigint NOT NULL,
    artikel_id bigint NOT NULL,
    pfad text,
    lokaler_pfad text,
    id_computer integer,
    hash text
);

CREATE TABLE IF NOT EXISTS y42.optionen (
    kennung text NOT NULL,
    name text NOT NULL DEFAULT '',
    wert text,
    PRIMARY KEY (kennung, name)
);

CREATE TABLE IF NOT EXISTS y42.temp_daten (
    kennung text NOT NULL,
    name text NOT NULL DEFAULT '',
    wert text,
    gueltig_bis timestamp NOT NULL,
    PRIMARY KEY (kennung, name)
);

CREATE TABLE IF NOT EXISTS y42.nachrichten (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    absender text,
    gruppe text,
    betreff text,
    text text
);

CREATE TABLE IF NOT EXISTS y42.computer (
    id serial PRIMARY KEY,
    name text NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS y42.modul_ping (
    id bigserial PRIMARY KEY,
    modul text NOT NULL,
    menue_eintrag text,
    id_computer integer NOT NULL REFERENCES y42.computer (id),
    zeit timestamp NOT NULL
);
