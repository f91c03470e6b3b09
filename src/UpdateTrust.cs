/*
 * Authenticates signed update catalogs. Verify checks the JSON envelope, the RSA-SHA256 signature
 * over the base64 payload and the catalog's validity window. Authenticate adds rollback protection
 * against a cached catalog, and Remember writes an accepted envelope into that cache, so callers
 * authenticate first and remember only after accepting.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace BRITENEX {
    public class CatalogEnvelope { public int schema; public string algorithm, payload, signature; }
    public static class UpdateTrust {
        internal static readonly object CacheGate = new object();
        /// <summary>
        /// Whole seconds since 1970 in UTC, truncated, on the same scale as the catalog's issuedAt
        /// and expiresAt.
        /// </summary>
        public static long UnixTime() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }
        public static string PublicKey() {
            using (var stream = typeof(UpdateTrust).Assembly.GetManifestResourceStream("update-public-key.xml")) {
                if (stream == null) throw new InvalidDataException("В лаунчере отсутствует ключ проверки обновлений.");
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }
        public static Catalog Verify(byte[] envelopeBytes, string publicKey, bool checkTime) {
            var envelope = Json.Parse<CatalogEnvelope>(envelopeBytes);
            if (envelope == null || envelope.schema != 1 || envelope.algorithm != "RSA-SHA256" || envelope.payload == null || envelope.signature == null)
                throw new InvalidDataException("Каталог обновлений не подписан или имеет неизвестный формат.");
            byte[] payload, signature;
            try { payload = Convert.FromBase64String(envelope.payload); signature = Convert.FromBase64String(envelope.signature); }
            catch (FormatException) { throw new InvalidDataException("Повреждена подпись каталога обновлений."); }
            // A 3072-bit RSA signature is exactly 384 bytes. The payload is capped at 64 KiB
            // before any crypto work.
            if (payload.Length > 64 * 1024 || signature.Length != 384) throw new InvalidDataException("Некорректный размер подписанного каталога.");
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey);
                // The key must be public-only and 3072 bits, so key XML that carries a private
                // part or has another size is refused.
                if (rsa.KeySize != 3072 || !rsa.PublicOnly || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("Подпись обновления недействительна. Загрузка остановлена.");
            }
            var catalog = Json.Parse<Catalog>(payload);
            // A catalog may be valid for at most 180 days, and its window must not be empty.
            if (catalog == null || catalog.sequence < 1 || catalog.issuedAt < 1 || catalog.expiresAt <= catalog.issuedAt || catalog.expiresAt - catalog.issuedAt > 180L * 86400)
                throw new InvalidDataException("Некорректные сроки действия каталога.");
            // Issue times up to 10 minutes ahead are tolerated for clock drift. With checkTime
            // false, only the structure, signature and window shape count.
            if (checkTime && (catalog.issuedAt > UnixTime() + 10 * 60 || catalog.expiresAt <= UnixTime()))
                throw new InvalidDataException("Срок действия каталога истёк или неверно время компьютера. Обратитесь к администратору BRITENEX.");
            return catalog;
        }
        public static Catalog Authenticate(byte[] bytes, string publicKey, string cachePath) {
            var catalog = Verify(bytes, publicKey, true);
            if (cachePath != null) {
                Updater.CheckNoLinks(cachePath);
                if (File.Exists(cachePath)) {
                    var cachedBytes = File.ReadAllBytes(cachePath);
                    if (cachedBytes.Length > 128 * 1024) throw new InvalidDataException("Повреждён локальный каталог доверия.");
                    // The cached copy is verified without the time check, so an expired cache
                    // still blocks rollback. A lower sequence is refused, and an equal sequence
                    // must be byte-identical, so two different catalogs cannot share one number.
                    var cached = Verify(cachedBytes, publicKey, false);
                    if (catalog.sequence < cached.sequence || (catalog.sequence == cached.sequence && Updater.Hash(bytes) != Updater.Hash(cachedBytes)))
                        throw new InvalidDataException("Сайт предлагает устаревший каталог. Откат обновлений заблокирован.");
                }
            }
            return catalog;
        }
        public static void Remember(byte[] bytes, string cachePath) {
            if (cachePath == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)); Updater.CheckNoLinks(cachePath);
            var temp = cachePath + ".tmp"; Updater.CheckNoLinks(temp);
            // Writing to a temporary file first means a failed write leaves the previous cache
            // file untouched.
            File.WriteAllBytes(temp, bytes);
            if (File.Exists(cachePath)) File.Replace(temp, cachePath, null);
            else File.Move(temp, cachePath);
        }
    }
}
