-- Stand-in for the shop's point-of-sale database: the tables DraveVio reads but does not create,
-- in their plainest form, with one empresa, one pos and one parametros row. No licence value:
-- InitializeTables adds parametros.eas with its default 0.
CREATE TABLE IF NOT EXISTS empresa (
    codigo INT PRIMARY KEY,
    nombre VARCHAR(100),
    rutafotos VARCHAR(255),
    servidor VARCHAR(255)
);
CREATE TABLE IF NOT EXISTS pos (sucursal VARCHAR(20));
CREATE TABLE IF NOT EXISTS parametros (codigo INT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS articulos (
    codigo INT PRIMARY KEY,
    nombre VARCHAR(200),
    imagen VARCHAR(255)
);
-- estado 5: the tag is on an article still in the shop, so the gates must alarm on it.
CREATE TABLE IF NOT EXISTS etiquetas (
    epc VARCHAR(50) PRIMARY KEY,
    estado INT NOT NULL,
    articulo INT
);

-- servidor is the alert server's address; SyncService sends alerts only when it is set.
INSERT IGNORE INTO empresa VALUES (1, 'Tienda', '', 'http://127.0.0.1:8081/ws_checkpoint.php');
INSERT INTO pos (sucursal) SELECT '1' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM pos);
INSERT IGNORE INTO parametros (codigo) VALUES (1);
INSERT IGNORE INTO articulos VALUES (1, 'Campera de jean', 'campera.jpg'), (2, 'Zapatillas urbanas', '');
INSERT IGNORE INTO etiquetas VALUES ('E28011700000020A1B2C3D01', 5, 1), ('E28011700000020A1B2C3D02', 5, 2),
    ('E28011700000020A1B2C3D03', 1, 2);
