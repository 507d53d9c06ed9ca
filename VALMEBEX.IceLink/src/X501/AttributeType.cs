namespace VALMEBEX.IceLink.X501 {
    /// <summary>
    /// Encapsulates standard attribute identifiers.
    /// </summary>
    internal class AttributeType {

        /// <summary>
        /// Gets the object class identifier.
        /// </summary>
        public static long[] ObjectClass {
            // All of these types sit under arc 2.5.4 and differ only in the last number, e.g. 3
            // for common name and 6 for country name.
            get { return new long[] { 2, 5, 4, 0 }; }
        }

        /// <summary>
        /// Gets the aliased object name identifier.
        /// </summary>
        public static long[] AliasedObjectName {
            get { return new long[] { 2, 5, 4, 1 }; }
        }

        /// <summary>
        /// Gets the knowledge information identifier.
        /// </summary>
        public static long[] KnowledgeInformation {
            get { return new long[] { 2, 5, 4, 2 }; }
        }

        /// <summary>
        /// Gets the common name identifier.
        /// </summary>
        public static long[] CommonName {
            // Each getter returns a fresh array, so a caller can change it without affecting later
            // calls.
            get { return new long[] { 2, 5, 4, 3 }; }
        }

        /// <summary>
        /// Gets the surname identifier.
        /// </summary>
        public static long[] Surname {
            get { return new long[] { 2, 5, 4, 4 }; }
        }

        /// <summary>
        /// Gets the serial number identifier.
        /// </summary>
        public static long[] SerialNumber {
            get { return new long[] { 2, 5, 4, 5 }; }
        }

        /// <summary>
        /// Gets the country name identifier.
        /// </summary>
        public static long[] CountryName {
            get { return new long[] { 2, 5, 4, 6 }; }
        }

        /// <summary>
        /// Gets the locality name identifier.
        /// </summary>
        public static long[] LocalityName {
            get { return new long[] { 2, 5, 4, 7 }; }
        }

        /// <summary>
        /// Gets the state or province name identifier.
        /// </summary>
        public static long[] StateOrProvinceName {
            get { return new long[] { 2, 5, 4, 8 }; }
        }

        /// <summary>
        /// Gets the street address identifier.
        /// </summary>
        public static long[] StreetAddress {
            get { return new long[] { 2, 5, 4, 9 }; }
        }

        /// <summary>
        /// Gets the organization name identifier.
        /// </summary>
        public static long[] OrganizationName {
            get { return new long[] { 2, 5, 4, 10 }; }
        }

        /// <summary>
        /// Gets the organization unit identifier.
        /// </summary>
        public static long[] OrganizationUnitName {
            get { return new long[] { 2, 5, 4, 11 }; }
        }

        /// <summary>
        /// Gets the title identifier.
        /// </summary>
        public static long[] Title {
            get { return new long[] { 2, 5, 4, 12 }; }
        }

        /// <summary>
        /// Gets the description identifier.
        /// </summary>
        public static long[] Description {
            get { return new long[] { 2, 5, 4, 13 }; }
        }

        /// <summary>
        /// Tests whether the specified type identifiers are equal.
        /// </summary>
        /// <param name="type1">The first type identifier.</param>
        /// <param name="type2">The second type identifier.</param>
        /// <returns></returns>
        public static bool AreEqual(long[] type1, long[] type2) {
            // Compares by value. Reference equality would always fail, because every getter above
            // allocates a new array.
            return ASN1ObjectIdentifier.AreEqual(type1, type2);
        }

    }
}
