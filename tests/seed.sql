INSERT INTO StoreConfig VALUES (1, 'HQ', 'head office'), (2201, '5.1', 'north'), (2202, '5.1', 'south');
INSERT INTO ProductAudit VALUES
    (7, '2026-01-02 03:04:05', 'U', 'ann', 'pos', 'dairy', '111', 'Price', '2.10', '1.99', NULL, 2201),
    (8, '2026-01-03 00:00:00', 'U', 'bob', 'pos', 'dairy', '222', 'Price', '3.00', '2.50', NULL, 2202),
    (9, '2026-01-04 00:00:00', 'I', 'cy', 'hq', 'bakery', '333', 'Name', 'Rye', NULL, 'all stores', NULL);
INSERT INTO ProductStore VALUES (2201, 'north milk'), (2202, 'south milk');
INSERT INTO ProductPrice VALUES (2201, 'north price'), (2202, 'south price');
INSERT INTO Register4680 VALUES (2201, 'north register'), (2202, 'south register');
INSERT INTO MultiStoreSupplier VALUES (2201, 'north supplier'), (2202, 'south supplier');
INSERT INTO ProductBatchHeader VALUES (1, '2026-02-01 00:00:00', 'released'), (2, NULL, 'not released'), (3, '2026-02-01 00:00:00', 'south only');
INSERT INTO ProductBatchStore VALUES (1, 2201, 'north'), (1, 2202, 'south'), (2, 2201, 'north'), (3, 2202, 'south');
INSERT INTO ProductBatchDetail VALUES (1, 'milk'), (2, 'bread'), (3, 'eggs');
INSERT INTO Brand VALUES (5, 'acme');
INSERT INTO Tag VALUES (3, 'shelf');
INSERT INTO Product VALUES ('milk'), ('bread');
INSERT INTO Department VALUES ('dairy');
INSERT INTO date_dim VALUES ('from app');
